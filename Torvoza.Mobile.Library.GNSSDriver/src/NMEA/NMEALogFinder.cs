/*
 * Finds the first complete, checksum-valid NMEA sentence in a byte buffer and reports its ID, its
 * start offset and its length including the terminator.
 */
namespace Torvoza.Mobile.Library.GNSSDriver.NMEA
{
    internal class NMEAFinder : ILogFinder
    {
        public FoundLogInfo FindLog(byte[] DataStream, int iValidBytesInBuffer)
        {
            // Holds the offset of the latest start character, or -1 while no candidate is open; a
            // later start character replaces an earlier one.
            int iSyncBytePos = -1;

            for (int i = 0; i < iValidBytesInBuffer; i++)
            {
                byte Value = DataStream[i];

                if ((Value == NMEALogHelper.cbNMEA_LF) || (Value == NMEALogHelper.cbNMEA_CR))
                {
                    // A line end closes the candidate. Spans of 10 bytes or fewer, bad checksums
                    // and unknown headers are dropped, and scanning goes on.
                    if ((iSyncBytePos >= 0) && ((i - iSyncBytePos) > 10))
                    {
                        if (NMEALogHelper.CRCIsValid(DataStream, iSyncBytePos, i))
                        {
                            var LogInfo = NMEALogHelper.GetLogInfo(DataStream, iSyncBytePos, i);
                            if (LogInfo.Unknown)
                            {
                                iSyncBytePos = -1;
                            }
                            else
                            {
                                // A start at 5 with a line end at 40 gives 36 bytes, counting the
                                // terminator; a sentence whose end is not yet in the buffer is not
                                // found.
                                return new FoundLogInfo()
                                {
                                    Found = true,
                                    ID = LogInfo.ID,
                                    Start = iSyncBytePos,
                                    BytesInLog = ((i - iSyncBytePos) + 1)
                                };
                            }
                        }
                        else
                        {
                            iSyncBytePos = -1;
                        }
                    }
                    else
                    {
                        iSyncBytePos = -1;
                    }
                }
                else if (Value == NMEALogHelper.cbNMEAFirstChar)
                {
                    iSyncBytePos = i;
                }
            }
            return new FoundLogInfo() { Found = false };
        }
    }
}
