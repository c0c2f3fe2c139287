/*
 * Configures a driver for a pure NMEA stream. One NMEA finder splits the byte stream into
 * sentences, and six decoders, GGA, GST, RMC, VTG, GSA and GSV, turn them into decoded logs.
 */
using Torvoza.Mobile.Library.GNSSDriver.Novatel;

namespace Torvoza.Mobile.Library.GNSSDriver.NMEA
{
    internal class NMEADriver : GNSSDriver_StreamOrInternalNMEA
    {
        protected override void CreateLogFinders()
        {
            m_LogManager.AddFinder(new NMEAFinder());
        }

        protected override void CreateLogDecoders()
        {
            m_LogManager.AddDecoder(new GGADecoder());
            m_LogManager.AddDecoder(new GSTDecoder());
            m_LogManager.AddDecoder(new RMCDecoder());
            m_LogManager.AddDecoder(new VTGDecoder());
            m_LogManager.AddDecoder(new GSADecoder());
            m_LogManager.AddDecoder(new GSVDecoder());
        }
    }
}
