using System;
using Torvoza.Common.GNSS;

namespace Torvoza.Mobile.Library.GNSSDriver.Dalnofen
{
    /// <summary>
    /// Decodes the CASTER_BASE_STATION_ANTENNA record into post-processing data stamped with its
    /// GNSS time.
    /// </summary>
    class Obs76Decoder : ILogDecoder
    {
        public bool CanDecode(RawLog InputLog)
        {
            if (DalnofenLogHelper.HemiIdFromDriverLogID(InputLog.ID) != (byte)DalnofenLogHelper.HemiLogCC.CASTER_BASE_STATION_ANTENNA)
                return false;

            // The CRC is checked over the whole buffer, from 0 to its last index.
            if (!DalnofenLogHelper.CRCIsValid(InputLog.Data, 0, InputLog.Data.Length - 1))
                return false;

            return true;
        }

        public DecodedLog Decode(RawLog InputLog)
        {
            // Returns null when CanDecode rejects the log, so callers must check.
            if (!CanDecode(InputLog))
                return null;

            // Hemi Magic word is at 0
            // Hemi destination Magic word is at 2
            // Hemi Source Magic Word is at 4
            // Hemi port byte is at 6
            // Hemi Application Message Index is at 7
            // Hemi Application Message ID is at 8

            const int cHemiHeaderOffset = 8;
            
            // Seconds are a double in host byte order right after the header, and the week is a
            // UInt16 eight bytes later. Seconds occupy bytes 8-15 and the week bytes 16-17.
            int iGPSSecondsOffset = cHemiHeaderOffset;
            int iWeekOffset = iGPSSecondsOffset + 8;
            
            double dGPSseconds = BitConverter.ToDouble(InputLog.Data, iGPSSecondsOffset);
            UInt32 iWeek = BitConverter.ToUInt16(InputLog.Data, iWeekOffset);

            GNSSTime oTime = new GNSSTime(Convert.ToInt32(iWeek), dGPSseconds);

            DecodedLog oDecodedLog = new DecodedLog();
            oDecodedLog.Raw = InputLog;

            // Data is decoded, let's pass it to the list of decoded logs
            PostProcessingData oOrbitDecodedData = new PostProcessingData(InputLog.Data);
            oOrbitDecodedData.Time = oTime;
            oDecodedLog.Add(oOrbitDecodedData);

            // The same time is attached twice: once on the data record and once as a separate PP
            // time entry.
            DecodedPPTime oDecodedTime = new DecodedPPTime();
            oDecodedTime.Time = oTime;
            oDecodedLog.Add(oDecodedTime);

            return oDecodedLog;
        }
    }
}
