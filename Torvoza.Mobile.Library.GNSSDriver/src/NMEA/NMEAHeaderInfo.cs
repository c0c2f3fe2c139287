/*
 * Holds the numeric prefix and suffix codes of an NMEA header, with their text forms looked up
 * through NMEALogHelper.
 */
using System.Xml.Serialization;

namespace Torvoza.Mobile.Library.GNSSDriver.NMEA
{
    internal class NMEAHeaderInfo
    {
        public int ID
        {
            get
            {
                // The combined log ID is the plain sum of the prefix and suffix codes.
                return Prefix + Suffix;
            }
        }
       
        public int Prefix { get; set; }
        public int Suffix { get; set; }
        public string LogIDStr
        {
            get
            {
                return NMEALogHelper.GetPrefixStr(Prefix) + NMEALogHelper.GetSuffixStr(Suffix);
            }
        }
        public string PrefixStr
        {
            get
            {
                return NMEALogHelper.GetPrefixStr(Prefix);
            }
        }
        public string SuffixStr
        {
            get
            {
                return NMEALogHelper.GetSuffixStr(Suffix);
            }
        }
        public bool Unknown
        {
            get
            {
                // A zero in either code marks the header unknown, which is also the state the
                // parameterless constructor leaves; the decoders reject such logs.
                return ((Prefix == 0) || (Suffix == 0));
            }
        }
        public NMEAHeaderInfo()
        {
            Prefix = 0;
            Suffix = 0;
        }
        public NMEAHeaderInfo(int iPrefix, int iSuffix)
        {
            Prefix = iPrefix;
            Suffix = iSuffix;
        }
    }
    
}
