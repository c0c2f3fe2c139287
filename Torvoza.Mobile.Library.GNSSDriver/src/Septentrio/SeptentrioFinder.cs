/*
 * Adapts SeptentrioLogHelper.FindLog to the ILogFinder interface by copying the located block's
 * id, start index and length into a FoundLogInfo.
 */
namespace Torvoza.Mobile.Library.GNSSDriver.Septentrio
{
    /// <summary>
    /// Find septentrio logs
    /// </summary>
    internal class SeptentrioFinder : ILogFinder
    {
        #region ILogFinder Members

        /// <summary>
        /// Finds a Septentrio log
        /// </summary>
        public FoundLogInfo FindLog(byte[] DataStream, int iValidBytesInBuffer)
        {
            // The id is passed through unchanged, masked to 13 bits by the helper.
            SeptentrioLogInfo logInfo = SeptentrioLogHelper.FindLog(DataStream, iValidBytesInBuffer);
            if (null != logInfo)
                return new FoundLogInfo() { Found = true, ID = logInfo.Id, Start = logInfo.StartIndex, BytesInLog = logInfo.LogLength };
            // Covers both "no block yet" and "partial block" cases.
            return new FoundLogInfo() { Found = false };
        }

        #endregion
    }
}
