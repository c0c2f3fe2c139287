using System;
using System.Threading.Tasks;
using System.Diagnostics;
using Torvoza.Common.GNSS;
using Torvoza.Mobile.Library.GNSSDriver.NMEA;

namespace Torvoza.Mobile.Library.GNSSDriver.Septentrio
{
    #region NMEA only driver

    /// <summary>
    /// Septentrio NMEA only driver
    /// </summary>
    internal class SeptentrioNMEADriver : GNSSDriverAbstract
    {
        #region Constructor

        /// <summary>
        /// Bluetooth is assumed unless a connection type is given; the type picks the command
        /// manager.
        /// </summary>
        public SeptentrioNMEADriver(GNSSDriverConnectionType connectionType = GNSSDriverConnectionType.ceBluetooth)
            :base(connectionType)
        {
        }

        #endregion

        #region Log Finders/decoders

        /// <summary>
        /// Create finders
        /// </summary>
        protected override void CreateLogFinders()
        {
            // The binary finder is registered here too, though no binary decoder is added below.
            m_LogManager.AddFinder(new SeptentrioFinder());
            m_LogManager.AddFinder(new Torvoza.Mobile.Library.GNSSDriver.NMEA.NMEAFinder());
        }

        /// <summary>
        /// Create decoders
        /// </summary>
        protected override void CreateLogDecoders()
        {
            // decode NMEA septentrio logs
            m_LogManager.AddDecoder(new GGADecoder());
            m_LogManager.AddDecoder(new GSTDecoder());
            m_LogManager.AddDecoder(new RMCDecoder());
            m_LogManager.AddDecoder(new VTGDecoder());
            m_LogManager.AddDecoder(new GSADecoder());
            m_LogManager.AddDecoder(new GSVDecoder());
        }
        #endregion

        #region Commands

        /// <summary>
        /// Create a septentrio command manager for our driver
        /// </summary>
        protected override void CreateCommandManager()
        {
            // Only ceNetwork gets the WiFi manager; every other connection type falls back to the
            // plain one.
            if (m_ConnectionType == GNSSDriverConnectionType.ceNetwork)
            {
                m_CommandManager = new SeptentrioWiFiNMEACommandManager();
            }
            else
            {
                m_CommandManager = new SeptentrioNMEACommandManager();
            }

            // Subscribe right after creating the manager so its command requests reach
            // CommandRequested.
            m_CommandManager.CommandRequests += CommandRequested;
        }
        #endregion

        #region Process Data

        /// <summary>
        /// Septentrio specific finder/decoder
        /// </summary>
        public async override Task ProcessRawDataAsync(Object GNSSSource)
        {
            // Every exception is swallowed; the returned task completes normally and errors are
            // not reported.
            try
            {
                // process the stream
                IGNSSDataStream dataStream = GNSSSource as IGNSSDataStream;
                // A source that is not an IGNSSDataStream is ignored without error.
                if (null != dataStream)
                    await ProcessStreamData(dataStream);
            }
            catch { }
        }

        /// <summary>
        /// Process the current stream data
        /// </summary>
        private async Task ProcessStreamData(IGNSSDataStream dataStream)
        {
            try
            {
                // Commands are ticked before the connection check, so their timing advances even
                // while disconnected.
                m_CommandManager.TickCommandsInTime();

                if (dataStream.Connected)
                {
                    // Exactly one read is made per call.
                    IGNSSDataReceived dataReceived = await dataStream.ReceiveAsync();

                    // if we received info
                    if ((dataReceived.Status == GNSSDataStatus.eOK) && (null != dataReceived.Data))
                    {
                        // parse. will call back for generic logs
                        m_LogManager.ParseStream(dataReceived);
                    }

                    // any command to send ?
                    if (m_CommandsToSendToReceiverStack.Count > 0)
                    {
                        // At most one command goes out per call, after the received data has been
                        // parsed.
                        CommandRequiredEventArgs command = m_CommandsToSendToReceiverStack.Pop();
                        // The send is waited on before returning and its status is not examined.
                        dataStream.SendAsync(command.Command).Wait();
                    }
                }
            }
            catch { }

        }
        #endregion
    }
    #endregion

    #region APS3 Driver

    /// <summary>
    /// Command manager for NMEA
    /// </summary>
    internal class AltusAPS3NMEACommandManager : CommandManagerAbstract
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
            m_Commands.Add(new AltusAPS3LogRequest(SeptentrioLogHelper.csLog_NMEA, 5));
        }

        #endregion
    }

    /// <summary>
    /// Septentrio NMEA only driver
    /// </summary>
    internal class AltusAPS3NMEADriver : GNSSDriverAbstract
    {
        #region Constructor

        /// <summary>
        /// Always Bluetooth; this driver offers no choice of connection type.
        /// </summary>
        public AltusAPS3NMEADriver()
            : base(GNSSDriverConnectionType.ceBluetooth)
        {
        }

        #endregion

        #region Log Finders/decoders

        /// <summary>
        /// Create finders
        /// </summary>
        protected override void CreateLogFinders()
        {
            // Same finders as the Septentrio NMEA driver, again with no binary decoder registered.
            m_LogManager.AddFinder(new SeptentrioFinder());
            m_LogManager.AddFinder(new Torvoza.Mobile.Library.GNSSDriver.NMEA.NMEAFinder());
        }

        /// <summary>
        /// Create decoders
        /// </summary>
        protected override void CreateLogDecoders()
        {
            // decode NMEA septentrio logs
            m_LogManager.AddDecoder(new GGADecoder());
            m_LogManager.AddDecoder(new GSTDecoder());
            m_LogManager.AddDecoder(new RMCDecoder());
            m_LogManager.AddDecoder(new VTGDecoder());
            m_LogManager.AddDecoder(new GSADecoder());
            m_LogManager.AddDecoder(new GSVDecoder());
        }
        #endregion

        #region Commands

        /// <summary>
        /// Create a septentrio command manager for our driver
        /// </summary>
        protected override void CreateCommandManager()
        {
            // One manager for every case, since the connection is fixed to Bluetooth.
            m_CommandManager = new AltusAPS3NMEACommandManager();
            m_CommandManager.CommandRequests += CommandRequested;
        }
        #endregion

        #region Process Data

        /// <summary>
        /// Septentrio specific finder/decoder
        /// </summary>
        public async override Task ProcessRawDataAsync(Object GNSSSource)
        {
            // Exceptions are swallowed; the task completes normally and nothing is reported.
            try
            {
                // process the stream
                IGNSSDataStream dataStream = GNSSSource as IGNSSDataStream;
                if (null != dataStream)
                    await ProcessStreamData(dataStream);
            }
            catch { }
        }

        /// <summary>
        /// Process the current stream data
        /// </summary>
        private async Task ProcessStreamData(IGNSSDataStream dataStream)
        {
            try
            {
                // Ticked before the connection check, so command timing runs while disconnected.
                m_CommandManager.TickCommandsInTime();

                if (dataStream.Connected)
                {
                    IGNSSDataReceived dataReceived = await dataStream.ReceiveAsync();

                    // if we received info
                    if ((dataReceived.Status == GNSSDataStatus.eOK) && (null != dataReceived.Data))
                    {
                        // parse. will call back for generic logs
                        m_LogManager.ParseStream(dataReceived);
                    }

                    // any command to send ?
                    if (m_CommandsToSendToReceiverStack.Count > 0)
                    {
                        // At most one command per call, sent after parsing; the send status is not
                        // examined.
                        CommandRequiredEventArgs command = m_CommandsToSendToReceiverStack.Pop();
                        dataStream.SendAsync(command.Command).Wait();
                    }
                }
            }
            catch { }

        }
        #endregion
    }
    #endregion

    #region PP driver

    /// <summary>
    /// Command manager for NMEA
    /// </summary>
    internal class SeptentrioPPCommandManager : CommandManagerAbstract
    {
        #region Commands

        /// <summary>
        /// Build septentrio commands
        /// </summary>
        protected override void GenerateCommands()
        {
            // base commands
            base.GenerateCommands();
            // septentrio specific commands
            // MeasEpoch seconds
            m_Commands.Add(new SeptLogRequest(SeptentrioLogHelper.csLog_MeasEpoch, 5, GNSSDriverConnectionType.ceBluetooth));
            // PVT seconds
            m_Commands.Add(new SeptLogRequest(SeptentrioLogHelper.csLog_PVTGeo, 5, GNSSDriverConnectionType.ceBluetooth));

            // meas extra (more raw info)
            m_Commands.Add(new SeptLogRequest(SeptentrioLogHelper.csLog_MeasExtra, 5, GNSSDriverConnectionType.ceBluetooth));

            // Nav messages
            // all nav Every hour
            m_Commands.Add(new SeptLogRequest(SeptentrioLogHelper.csLog_AllNav2, 60*60, GNSSDriverConnectionType.ceBluetooth));

            // NMEA logs every 5 seconds
            m_Commands.Add(new SeptLogRequest(SeptentrioLogHelper.csLog_NMEA, 5, GNSSDriverConnectionType.ceBluetooth));
        }
        #endregion
    }

    /// <summary>
    /// Command manager for NMEA
    /// </summary>
    internal class SeptentrioWiFiPPCommandManager : CommandManagerAbstract
    {
        #region Commands

        /// <summary>
        /// Build septentrio commands
        /// </summary>
        protected override void GenerateCommands()
        {
            // base commands
            base.GenerateCommands();
            // septentrio specific commands
            // MeasEpoch seconds
            m_Commands.Add(new SeptLogRequest(SeptentrioLogHelper.csLog_MeasEpoch, 5, GNSSDriverConnectionType.ceNetwork));
            // PVT seconds
            m_Commands.Add(new SeptLogRequest(SeptentrioLogHelper.csLog_PVTGeo, 5, GNSSDriverConnectionType.ceNetwork));

            // meas extra (more raw info)
            m_Commands.Add(new SeptLogRequest(SeptentrioLogHelper.csLog_MeasExtra, 5, GNSSDriverConnectionType.ceNetwork));

            // Nav messages
            // all nav Every hour
            m_Commands.Add(new SeptLogRequest(SeptentrioLogHelper.csLog_AllNav2, 60 * 60, GNSSDriverConnectionType.ceNetwork));

            // NMEA logs every 5 seconds
            m_Commands.Add(new SeptLogRequest(SeptentrioLogHelper.csLog_NMEA, 5, GNSSDriverConnectionType.ceNetwork));
        }
        #endregion
    }

    /// <summary>
    /// Septentrio PP only driver
    /// </summary>
    internal class SeptentrioPPDriver : GNSSDriverAbstract
    {
        #region Constructor

        /// <summary>
        /// Bluetooth unless told otherwise; ceNetwork switches to the WiFi post-processing manager.
        /// </summary>
        public SeptentrioPPDriver(GNSSDriverConnectionType connectionType = GNSSDriverConnectionType.ceBluetooth)
            :base(connectionType)
        {
        }

        #endregion

        #region Log Finders/decoders

        /// <summary>
        /// Create finders
        /// </summary>
        protected override void CreateLogFinders()
        {
            // Binary blocks feed RawObsDecoder for post-processing; NMEA sentences feed the NMEA
            // decoders.
            m_LogManager.AddFinder(new SeptentrioFinder());
            m_LogManager.AddFinder(new Torvoza.Mobile.Library.GNSSDriver.NMEA.NMEAFinder());
        }

        /// <summary>
        /// Create decoders
        /// </summary>
        protected override void CreateLogDecoders()
        {
            // septentrio raw logs for post processing
            m_LogManager.AddDecoder(new RawObsDecoder());
            
            // decode NMEA septentrio logs
            m_LogManager.AddDecoder(new GGADecoder());
            m_LogManager.AddDecoder(new GSTDecoder());
            // RMC is not decoded
            m_LogManager.AddDecoder(new VTGDecoder());
            m_LogManager.AddDecoder(new GSADecoder());
            m_LogManager.AddDecoder(new GSVDecoder());
        }
        #endregion

        #region Commands

        /// <summary>
        /// Create a septentrio command manager for our driver
        /// </summary>
        protected override void CreateCommandManager()
        {
            // Only ceNetwork selects the WiFi manager; all other types use the Bluetooth one.
            if (m_ConnectionType == GNSSDriverConnectionType.ceNetwork)
            {
                m_CommandManager = new SeptentrioWiFiPPCommandManager();
            }
            else
            {
                m_CommandManager = new SeptentrioPPCommandManager();
            }
            // Subscribe immediately so requests from either manager reach CommandRequested.
            m_CommandManager.CommandRequests += CommandRequested;
        }
        #endregion

        #region Process Data

        /// <summary>
        /// Septentrio specific finder/decoder
        /// </summary>
        public async override Task ProcessRawDataAsync(Object GNSSSource)
        {
            // Exceptions are swallowed; the task completes normally and nothing is reported.
            try
            {
                // process the stream
                IGNSSDataStream dataStream = GNSSSource as IGNSSDataStream;
                if (null != dataStream)
                    await ProcessStreamData(dataStream);
            }
            catch { }
        }

        /// <summary>
        /// Process the current stream data
        /// </summary>
        private async Task ProcessStreamData(IGNSSDataStream dataStream)
        {
            try
            {
                // Ticked before the connection check, so command timing runs while disconnected.
                m_CommandManager.TickCommandsInTime();

                if (dataStream.Connected)
                {
                    IGNSSDataReceived dataReceived = await dataStream.ReceiveAsync();

                    // if we received info
                    if ((dataReceived.Status == GNSSDataStatus.eOK) && (null != dataReceived.Data))
                    {
                        // parse. will call back for generic logs
                        m_LogManager.ParseStream(dataReceived);
                    }

                    // any command to send ?
                    if (m_CommandsToSendToReceiverStack.Count > 0)
                    {
                        // At most one command per call, sent after parsing; the send status is not
                        // examined.
                        CommandRequiredEventArgs command = m_CommandsToSendToReceiverStack.Pop();
                        dataStream.SendAsync(command.Command).Wait();
                    }
                }
            }
            catch { }

        }
        #endregion
    }
    #endregion

    #region APS3 driver
    /// <summary>
    /// Command manager for NMEA
    /// </summary>
    internal class AltusAPS3PPCommandManager : CommandManagerAbstract
    {
        #region Commands

        /// <summary>
        /// Build septentrio commands
        /// </summary>
        protected override void GenerateCommands()
        {
            // base commands
            base.GenerateCommands();
            // septentrio specific commands
            // MeasEpoch seconds
            m_Commands.Add(new AltusAPS3LogRequest(SeptentrioLogHelper.csLog_MeasEpoch, 5));
            // PVT seconds
            m_Commands.Add(new AltusAPS3LogRequest(SeptentrioLogHelper.csLog_PVTGeo, 5));

            // meas extra (more raw info)
            m_Commands.Add(new AltusAPS3LogRequest(SeptentrioLogHelper.csLog_MeasExtra, 5));

            // Nav messages
            // all nav Every 5 mins
            m_Commands.Add(new AltusAPS3LogRequest(SeptentrioLogHelper.csLog_AllNav, 5*60));
            // all nav Every hour
            m_Commands.Add(new AltusAPS3LogRequest(SeptentrioLogHelper.csLog_AllNav2, 60 * 60));

            // NMEA logs every 5 seconds
            m_Commands.Add(new AltusAPS3LogRequest(SeptentrioLogHelper.csLog_NMEA, 5));
        }
        #endregion
    }

    /// <summary>
    /// Septentrio PP only driver
    /// </summary>
    internal class AltusAPS3PPDriver : GNSSDriverAbstract
    {
        #region Constructor

        /// <summary>
        /// Always Bluetooth; this driver offers no choice of connection type.
        /// </summary>
        public AltusAPS3PPDriver()
            : base(GNSSDriverConnectionType.ceBluetooth)
        {
        }

        #endregion

        #region Log Finders/decoders

        /// <summary>
        /// Create finders
        /// </summary>
        protected override void CreateLogFinders()
        {
            // Binary blocks feed RawObsDecoder; NMEA sentences feed the NMEA decoders.
            m_LogManager.AddFinder(new SeptentrioFinder());
            m_LogManager.AddFinder(new Torvoza.Mobile.Library.GNSSDriver.NMEA.NMEAFinder());
        }

        /// <summary>
        /// Create decoders
        /// </summary>
        protected override void CreateLogDecoders()
        {
            // septentrio raw logs for post processing
            m_LogManager.AddDecoder(new RawObsDecoder());

            // decode NMEA septentrio logs
            m_LogManager.AddDecoder(new GGADecoder());
            m_LogManager.AddDecoder(new GSTDecoder());
            // RMC is not decoded
            m_LogManager.AddDecoder(new VTGDecoder());
            m_LogManager.AddDecoder(new GSADecoder());
            m_LogManager.AddDecoder(new GSVDecoder());
        }
        #endregion

        #region Commands

        /// <summary>
        /// Create a septentrio command manager for our driver
        /// </summary>
        protected override void CreateCommandManager()
        {
            // One manager for every case, since the connection is fixed to Bluetooth.
            m_CommandManager = new AltusAPS3PPCommandManager();
            m_CommandManager.CommandRequests += CommandRequested;
        }
        #endregion

        #region Process Data

        /// <summary>
        /// Septentrio specific finder/decoder
        /// </summary>
        public async override Task ProcessRawDataAsync(Object GNSSSource)
        {
            // Exceptions are swallowed; the task completes normally and nothing is reported.
            try
            {
                // process the stream
                IGNSSDataStream dataStream = GNSSSource as IGNSSDataStream;
                if (null != dataStream)
                    await ProcessStreamData(dataStream);
            }
            catch { }
        }

        /// <summary>
        /// Process the current stream data
        /// </summary>
        private async Task ProcessStreamData(IGNSSDataStream dataStream)
        {
            try
            {
                // Ticked before the connection check, so command timing runs while disconnected.
                m_CommandManager.TickCommandsInTime();

                if (dataStream.Connected)
                {
                    IGNSSDataReceived dataReceived = await dataStream.ReceiveAsync();

                    // if we received info
                    if ((dataReceived.Status == GNSSDataStatus.eOK) && (null != dataReceived.Data))
                    {
                        // parse. will call back for generic logs
                        m_LogManager.ParseStream(dataReceived);
                    }

                    // any command to send ?
                    if (m_CommandsToSendToReceiverStack.Count > 0)
                    {
                        // At most one command per call, sent after parsing; the send status is not
                        // examined.
                        CommandRequiredEventArgs command = m_CommandsToSendToReceiverStack.Pop();
                        dataStream.SendAsync(command.Command).Wait();
                    }
                }
            }
            catch { }

        }
        #endregion
    }
    #endregion
}
