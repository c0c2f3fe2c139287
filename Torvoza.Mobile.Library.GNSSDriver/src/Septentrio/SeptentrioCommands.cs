namespace Torvoza.Mobile.Library.GNSSDriver.Septentrio
{
    /// <summary>
    /// Command manager for NMEA
    /// </summary>
    internal class SeptentrioNMEACommandManager : CommandManagerAbstract
    {
        #region Commands

        /// <summary>
        /// Build septentrio commands
        /// </summary>
        protected override void GenerateCommands()
        {
            // base does NMEA commands
            base.GenerateCommands();
            // NMEA  RMC and GGA logs every 5 seconds
            m_Commands.Add(new SeptLogRequest(SeptentrioLogHelper.csLog_NMEA, 5, GNSSDriverConnectionType.ceBluetooth));
        }

        #endregion
    }

    /// <summary>
    /// Command manager for wifi driver
    /// </summary>
    internal class SeptentrioWiFiNMEACommandManager : CommandManagerAbstract
    {
        #region Commands

        /// <summary>
        /// Build septentrio commands
        /// </summary>
        protected override void GenerateCommands()
        {
            // base does NMEA commands
            base.GenerateCommands();
            // NMEA  RMC and GGA logs every 5 seconds
            m_Commands.Add(new SeptLogRequest(SeptentrioLogHelper.csLog_NMEA, 5, GNSSDriverConnectionType.ceNetwork));
        }

        #endregion
    }
}
