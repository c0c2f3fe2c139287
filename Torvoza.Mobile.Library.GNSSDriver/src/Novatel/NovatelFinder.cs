namespace Torvoza.Mobile.Library.GNSSDriver.Novatel
{
    /// <summary>
    /// Finds Novatel logs in a stream
    /// </summary>
    internal class NovatelFinder : ILogFinder
    {
        #region ILogFinder Members

        /// <summary>
        /// Adapts the Novatel helper result to the driver-wide FoundLogInfo that all finders
        /// return.
        /// </summary>
        public FoundLogInfo FindLog(byte[] DataStream, int iValidBytesInBuffer)
        {
            // call helper to find a novatel log
            NovatelLogInfo logInfo = NovatelLogHelper.FindLog(DataStream, iValidBytesInBuffer);
            // Novatel IDs are translated to driver log IDs; on a null result only Found=false is
            // set.
            if (null != logInfo)
                return new FoundLogInfo() { Found = true, ID = NovatelLogHelper.DriverLogIDFromNovatelID(logInfo.Id), Start = logInfo.StartIndex, BytesInLog = logInfo.LogLength };
            return new FoundLogInfo() { Found = false };
        }
        #endregion
    }
}
