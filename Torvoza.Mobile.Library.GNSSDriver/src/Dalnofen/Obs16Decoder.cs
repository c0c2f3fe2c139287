/*
 * Rebuilds the complete-observation message, which the receiver sends as numbered pages. Page 0
 * starts a new epoch: it records the epoch time and empties a 16384-byte buffer that persists
 * between calls. Later pages with the same time are appended whole, headers included. When the
 * last page arrives, the collected bytes are returned as post-processing data together with the
 * epoch time. Intermediate pages, rejected pages and pages from an overflowed epoch all return
 * null, so pages must come in order, starting at page 0.
 */
using System;

using Torvoza.Common.GNSS;

namespace Torvoza.Mobile.Library.GNSSDriver.Dalnofen
{
    class Obs16Decoder : ILogDecoder
    {
        public bool CanDecode(RawLog InputLog)
        {
            if (DalnofenLogHelper.HemiIdFromDriverLogID(InputLog.ID) != (byte)DalnofenLogHelper.HemiLogCC.CORRECTED_SATELLITE_OBSERVATIONS_COMPLETE)
                return false;

            if (!DalnofenLogHelper.CRCIsValid(InputLog.Data, 0, InputLog.Data.Length - 1))
                return false;

            return true;
        }

        /// <summary>
        /// Accumulation state shared across Decode calls, so each stream needs its own instance.
        /// </summary>
        byte[] storedObsData = new byte[cObsStreamSize];
        GNSSTime storedObsTime;
        const int cObsStreamSize = 16384;
        int storedObsSize;
        bool storedObsDiscarded;

        public DecodedLog Decode(RawLog InputLog)
        {
            if (!CanDecode(InputLog))
                return null; 
  
            // These are bit shifts within the page word. The page count sits in bits 16 to 21, and
            // the page number in bits 22 to 27.
            const int cHemiHeaderOffset = 8;
            const int cPage = 22;
            const int cPageCount = 16;

            DecodedLog oDecodedLog = new DecodedLog();
            oDecodedLog.Raw = InputLog;
        
            // The layout is GPS seconds as a double at byte 8, the week as a UInt16 at byte 16,
            // and the page word at byte 20, so at least 24 bytes are required.
            int iGPSSecondsOffset = cHemiHeaderOffset;
            int iWeekOffset = iGPSSecondsOffset + 8;
            int iPageLogOffset = iWeekOffset + 4;

            if (InputLog.Data.Length < iPageLogOffset + 4)
                return null;

            double dGPSseconds = BitConverter.ToDouble(InputLog.Data, iGPSSecondsOffset);
            UInt16 iWeek = BitConverter.ToUInt16(InputLog.Data, iWeekOffset);
            UInt32 iShifted = BitConverter.ToUInt32(InputLog.Data, iPageLogOffset);

            GNSSTime oTime = new GNSSTime(Convert.ToInt32(iWeek), dGPSseconds);

            // Page Count
            byte iPageCount = Convert.ToByte((iShifted & (UInt32)(0b1111110000000000000000)) >> cPageCount);

            // Page #
            byte iPageNum = Convert.ToByte((iShifted & (UInt32)(0b1111110000000000000000000000)) >> cPage);

            // A page number outside the count is rejected. A count of 0 therefore rejects every
            // page.
            if (iPageNum >= iPageCount)
            {
                return null;
            }

            if(iPageNum == 0)
            {
                storedObsTime = oTime;
                storedObsSize = 0;
                storedObsDiscarded = false;
            }

            // A page whose time differs from the stored epoch, or any page after an overflow, is
            // not stored.
            if((oTime == storedObsTime) && !storedObsDiscarded)
            {
                // If the page would push the buffer past 16384 bytes, the whole epoch is dropped
                // until the next page 0.
                if (InputLog.Data.Length > cObsStreamSize - storedObsSize)
                {
                    storedObsDiscarded = true;
                    storedObsSize = 0;
                    return null;
                }
                Array.ConstrainedCopy(InputLog.Data, 0, storedObsData, storedObsSize, InputLog.Data.Length);
                storedObsSize += InputLog.Data.Length;
            }

            // The result is copied into an array of exactly the collected size, because
            // storedObsData is reused. For example, three 500-byte pages yield 1500 bytes.
            if(((iPageNum + 1) == iPageCount) && (oTime == storedObsTime) && !storedObsDiscarded)
            {
                byte[] obsData = new byte[storedObsSize];
                Array.ConstrainedCopy(storedObsData, 0, obsData, 0, storedObsSize);

                PostProcessingData ppData = new PostProcessingData(obsData);
                ppData.Time = storedObsTime;
                oDecodedLog.Add(ppData);

                DecodedPPTime decodedPPtime = new DecodedPPTime();
                decodedPPtime.Time = storedObsTime;
                oDecodedLog.Add(decodedPPtime);

                return oDecodedLog;
            }


            return null;
        }
    }
}
