/*
 * Pairs a numeric ID with its text and carries no behavior.
 */
using System.Xml.Serialization;

namespace Torvoza.Mobile.Library.GNSSDriver.NMEA
{
    internal class NMEAIDAssociation
    {
        public int ID { get; set; }
        public string Text { get; set; }
    }
}
