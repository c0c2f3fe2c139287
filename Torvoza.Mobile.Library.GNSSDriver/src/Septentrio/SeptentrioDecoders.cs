using System;
using Torvoza.Common.GNSS;

namespace Torvoza.Mobile.Library.GNSSDriver.Septentrio
{
    /// <summary>
    /// Decode raw observations
    /// </summary>
    internal class RawObsDecoder : ILogDecoder
    {
        #region ILogDecoder Members

        /// <summary>
        /// Determines if we can decode this specific log
        /// </summary>
        public bool CanDecode(RawLog InputLog)
        {
            // in the future we may accept other raw logs
            short sLogId = (short)InputLog.ID;
            // if not a raw log
            if (sLogId != SeptentrioLogHelper.csLog_MeasEpoch &&
                sLogId != SeptentrioLogHelper.csLog_MeasExtra &&
                sLogId != SeptentrioLogHelper.csLog_PVTGeo &&
                sLogId != SeptentrioLogHelper.csLog_BeiNav &&   
                sLogId != SeptentrioLogHelper.csLog_GalNav &&   
                sLogId != SeptentrioLogHelper.csLog_GloNav &&
                sLogId != SeptentrioLogHelper.csLog_GpsNav)
                return false;
            // verify CRC
            if (!SeptentrioLogHelper.CRCIsValid(InputLog.Data, 0, InputLog.Data.Length - 1))
                return false;
            // we can decode
            return true;
        }

        /// <summary>
        /// Decode the log
        /// </summary>
        public DecodedLog Decode(RawLog InputLog)
        {
            // can't decode this log
            if (!CanDecode(InputLog)) return null;
            // create the base, add log to the decoded structure
            DecodedLog decodedLog = new DecodedLog() { Raw = InputLog };
            // the raw data
            if ((short)InputLog.ID == SeptentrioLogHelper.csLog_MeasEpoch)
            {
                // skip header (8)
                // TOW: u4 (ms)
                int offset = SeptentrioLogHelper.ciHeaderLength;
                // TOW is sent in milliseconds; dividing as a double keeps the fraction, so
                // 345600500 becomes 345600.5 seconds.
                double tow = Convert.ToDouble(BitConverter.ToUInt32(InputLog.Data, offset)) / 1000;
                // WN sits right after the four TOW bytes.
                offset += 4;
                // WN: u2
                int wn = Convert.ToInt32(BitConverter.ToUInt16(InputLog.Data, offset));
                // build gnss time
                GNSSTime time = new GNSSTime(wn, tow);
                // add to our decoded
                decodedLog.Add(new PostProcessingData(InputLog.Data) { Time = time });
                // MeasEpoch is the only log given a time; it goes both on the raw record and into
                // a separate time entry.
                decodedLog.Add(new DecodedPPTime() { Time = time });
            }
            else
            {
                // otherwise save as is
                decodedLog.Add(new PostProcessingData(InputLog.Data));
            }
            // Null comes back only when CanDecode rejects the log, so any returned log holds at
            // least one entry.
            return decodedLog;
        }

        #endregion
    }
}
