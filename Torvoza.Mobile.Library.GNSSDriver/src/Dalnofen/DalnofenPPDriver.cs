/*
 * Drives a Dalnofen receiver for post-processing over a Bluetooth connection. At setup it
 * registers the Dalnofen binary finder and the NMEA finder, the binary and NMEA decoders, and its
 * own command manager. Each ProcessRawDataAsync call runs one step: it advances command timing,
 * receives one chunk if the stream is connected, passes that chunk to the log manager, and then
 * sends every queued command. Exceptions thrown during a step are caught, and the call returns
 * normally.
 */
using System;
using System.Threading.Tasks;

using Torvoza.Mobile.Library.GNSSDriver.NMEA;
using Torvoza.Mobile.Library.GNSSDriver;

namespace Torvoza.Mobile.Library.GNSSDriver.Dalnofen
{
    /// <summary>
    /// This is a Dalnofen mode
    /// </summary>
    class DalnofenPPDriver : GNSSDriverAbstract
    {

        protected override void CreateLogFinders()
        {
            // Dalnofen proprietary format. Includes caster binary messages intended for base stations, but pass through the receiver
            m_LogManager.AddFinder(new DalnofenFinder());

            // Decode only received NMEA sentences
            m_LogManager.AddFinder(new NMEAFinder());
        }
        /// <summary>
        /// Each of the four binary decoders accepts a log only when its ID maps to that decoder's
        /// message code and its CRC is valid.
        /// </summary>
        protected override void CreateLogDecoders()
        {
            m_LogManager.AddDecoder(new OrbitDecoder());
            m_LogManager.AddDecoder(new Obs16Decoder()); // HEMI_LOG_CC.CORRECTED_SATELLITE_OBSERVATIONS_COMPLETE (0x10)
            m_LogManager.AddDecoder(new Obs76Decoder()); // HEMI_LOG_CC.CASTER_BASE_STATION_ANTENNA (0x4C)
            m_LogManager.AddDecoder(new Obs96Decoder()); // HEMI_LOG_CC.CASTER_BASE_STATION_POSITION_TYPE1 (0x60)

            m_LogManager.AddDecoder(new GGADecoder());
            m_LogManager.AddDecoder(new GSTDecoder());
            m_LogManager.AddDecoder(new VTGDecoder());
            m_LogManager.AddDecoder(new GSADecoder());
            m_LogManager.AddDecoder(new GSVDecoder());
        }

        protected override void CreateCommandManager()
        {
            m_CommandManager = new DalnofenPPCommandManager();
            m_CommandManager.CommandRequests += CommandRequested;
        }

        /// <summary>
        /// A source that is not an IGNSSDataStream is ignored without any error.
        /// </summary>
        public override async Task ProcessRawDataAsync(object GNSSSource)
        {
            try
            {
                if (GNSSSource is IGNSSDataStream)
                {
                    IGNSSDataStream oDataStream = (IGNSSDataStream)GNSSSource;
                    await ProcessStreamData(oDataStream);
                }
            }
            catch
            {
            }
        }

        private async Task ProcessStreamData(IGNSSDataStream dataStream)
        {
            try
            {
                // Command timing moves forward on every call, even when the stream is
                // disconnected.
                m_CommandManager.TickCommandsInTime();
                if (dataStream.Connected)
                {
                    IGNSSDataReceived Data = await dataStream.ReceiveAsync();
                    // A chunk reaches the log manager only when the status is eOK and the bytes
                    // are not null. Queued commands are still sent when the chunk is skipped.
                    if (Data.Status == GNSSDataStatus.eOK)
                    {
                        if (Data.Data != null)
                        {
                            // Send to log manager
                            m_LogManager.ParseStream(Data);
                        }
                    }

                    // process sending outs
                    while (m_CommandsToSendToReceiverStack.Count > 0)
                    {
                        // Pop returns the most recently pushed command, so when several are queued
                        // the newest goes out first. The loop empties the stack before the step
                        // ends.
                        CommandRequiredEventArgs CmdToSend = m_CommandsToSendToReceiverStack.Pop();
                        // Wait blocks until each send completes, so commands go out one at a time.
                        dataStream.SendAsync(CmdToSend.Command).Wait();
                    }

                }
            }
            catch
            {
            }

        }


        /// <summary>
        /// constructor
        /// </summary>
        public DalnofenPPDriver() : base(GNSSDriverConnectionType.ceBluetooth)
        {
        }
    }
}
