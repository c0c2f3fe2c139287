using System;

namespace Torvoza.Mobile.Library.GNSSDriver.Dalnofen
{
    /// <summary>
    /// These messages are binary logs for post-processing within DalnofenRTK. 
    /// If a log ID bit is set, the logs are always saved internally at a rate of 1 second. 
    /// If the file download is interrupted before the time required to transfer that data at 115200bps is exceeded, 
    /// the file is saved and may lack some data from the last requested period. 
    /// See the File Download and Data Collection and Control sections for more information.
    /// </summary>
    class OrbitDecoder : ILogDecoder
    {
        // The orbit logs are 186 bytes each.
        // To save space, the receiver records messages with ID’s 35, 45, 65, and 95 only if those messages are enabled. 

        public bool CanDecode(RawLog InputLog)
        {
            // Only the four orbit-parameter IDs are accepted, and only with a valid CRC over the
            // full buffer. Any other ID returns false without a CRC check.
            switch (DalnofenLogHelper.HemiIdFromDriverLogID(InputLog.ID))
            {
                case (Byte)DalnofenLogHelper.HemiLogCC.GPS_ORBIT_PARAMETERS:
                case (Byte)DalnofenLogHelper.HemiLogCC.GLONASS_ORBIT_PARAMETERS:
                case (Byte)DalnofenLogHelper.HemiLogCC.QZSS_ORBIT_PARAMETERS:
                case (Byte)DalnofenLogHelper.HemiLogCC.SBAS_ORBIT_PARAMERTERS:
                    if (!DalnofenLogHelper.CRCIsValid(InputLog.Data, 0, InputLog.Data.Length - 1))
                        return false;
                    else
                        return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Orbit records are forwarded undecoded as post-processing data. Unlike the observation
        /// decoders, no time is extracted here.
        /// </summary>
        public DecodedLog Decode(RawLog InputLog)
        {
            // Returns null for logs that CanDecode rejects.
            if (!CanDecode(InputLog))
                return null;

            DecodedLog oDecodedLog = new DecodedLog();
            oDecodedLog.Raw = InputLog;

            // Data is decoded, let's pass it to the list of decoded logs
            PostProcessingData oOrbitDecodedData = new PostProcessingData(InputLog.Data);
            oDecodedLog.Add(oOrbitDecodedData);

            return oDecodedLog;
        }
    }
}
