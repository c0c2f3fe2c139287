/*
 * Decodes one GSA sentence into three dilution-of-precision values and the list of PRNs it
 * reports. The acceptance check matches the other NMEA decoders. The talker prefix from the header
 * decides which constellation each PRN is assigned to.
 */
using System.Collections.Generic;

namespace Torvoza.Mobile.Library.GNSSDriver.NMEA
{
    internal class GSADecoder : ILogDecoder
    {
        public bool CanDecode(RawLog InputLog)
        {
            NMEAHeaderInfo lineInfo = NMEALogHelper.GetInfoFromID(InputLog.ID);
            if (lineInfo.Unknown)
                return false;
            if (lineInfo.Suffix != NMEALogHelper.ciNMEA_SUFFIX_GSA_LogID)
                return false;
            if (!NMEALogHelper.HasLogStart(InputLog.Data) ||
                !NMEALogHelper.HasLogEnd(InputLog.Data))
                return false;
            return true;
        }

        public DecodedLog Decode(RawLog InputLog)
        {

            if (!CanDecode(InputLog))
                return null;
            NMEAHeaderInfo lineInfo = NMEALogHelper.GetInfoFromID(InputLog.ID);
            DecodedLog decLog = new DecodedLog();
            decLog.Raw = InputLog;
            NMEADecodeHelper decodeLine = new NMEADecodeHelper(InputLog);
            int iTotalFields = decodeLine.TotalFields;
            List<SatelliteInfo> lPRNs = new List<SatelliteInfo>();
            char cMode = decodeLine.GetChar(2, '1');
            // PRN slots sit between the mode field and the last three fields; in an 18-field line
            // this covers fields 3 to 14, and entries flagged Unknown are skipped.
            for (int iCurField = 3; iCurField < (iTotalFields - 3); iCurField++)
            {
                var sat = decodeLine.GetPRN(lineInfo.Prefix, iCurField);
                if (!sat.Unknown)
                {
                    lPRNs.Add(sat);
                }
            }
            // PDOP, HDOP and VDOP are counted from the end of the line, so their position does not
            // depend on the number of PRN slots; missing values become 0.
            double dPDOP = decodeLine.GetDouble(iTotalFields - 3, 0);
            double dHDOP = decodeLine.GetDouble(iTotalFields - 2, 0);
            double dVDOP = decodeLine.GetDouble(iTotalFields - 1, 0);
            DecodedDOPs dops = new DecodedDOPs();
            dops.PDOP = dPDOP;
            dops.HDOP = dHDOP;
            dops.VDOP = dVDOP;
            decLog.Add(dops);
            DecodedSatellitesList usedSats = new DecodedSatellitesList(lPRNs);
            decLog.Add(usedSats);

            return decLog;
        }
    }
}
