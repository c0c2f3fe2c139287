/*
 * Drives a NovAtel receiver for post-processing over Bluetooth. The stream is searched for both
 * Novatel binary logs and NMEA sentences. Raw observation and ephemeris logs go to RawObsDecoder,
 * and NMEA sentences go to the usual decoders. Each processing pass ticks the command manager,
 * reads one block from the stream, parses it, then sends any commands queued for the receiver.
 */
using Torvoza.Mobile.Library.GNSSDriver.NMEA;
using System;
using System.Threading.Tasks;

namespace Torvoza.Mobile.Library.GNSSDriver.Novatel
{
    internal class NovatelPPDriver : GNSSDriverAbstract
    {

        protected override void CreateLogFinders()
        {
            m_LogManager.AddFinder(new NovatelFinder());
            m_LogManager.AddFinder(new NMEAFinder());
        }

        protected override void CreateLogDecoders()
        {
            m_LogManager.AddDecoder(new RawObsDecoder());
            m_LogManager.AddDecoder(new GGADecoder());
            m_LogManager.AddDecoder(new GSTDecoder());
            m_LogManager.AddDecoder(new VTGDecoder());
            m_LogManager.AddDecoder(new GSADecoder());
            m_LogManager.AddDecoder(new GSVDecoder());
        }

        protected override void CreateCommandManager()
        {
            m_CommandManager = new NovatelPPCommandManager();
            m_CommandManager.CommandRequests += CommandRequested;
        }

        public override async Task ProcessRawDataAsync(object GNSSSource)
        {
            try
            {
                // Sources that are not an IGNSSDataStream are ignored, and any exception from the
                // pass is swallowed, so a failed read returns normally.
                var dataSource = GNSSSource as IGNSSDataStream;
                if (dataSource != null)
                {
                    await ProcessStreamData(dataSource);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Asynchronous processing of data Gram stream.
        /// </summary>
        /// <param name="dataStream">Stream to process</param>
        /// <returns>A task</returns>
        private async Task ProcessStreamData(IGNSSDataStream dataStream)
        {
            try
            {
                m_CommandManager.TickCommandsInTime();

                if (dataStream.Connected)
                {
                    IGNSSDataReceived dataReceived = await dataStream.ReceiveAsync();
                    // Only blocks with OK status and data are parsed; queued commands are still
                    // flushed after a failed read.
                    if ((dataReceived.Status == GNSSDataStatus.eOK) && dataReceived.Data != null)
                    {
                        m_LogManager.ParseStream(dataReceived);
                    }
                    // The queue is a stack, so commands go out last-queued first, and each send is
                    // waited on before the next one starts.
                    while (m_CommandsToSendToReceiverStack.Count > 0)
                    {
                        CommandRequiredEventArgs commandRequestOrNull = m_CommandsToSendToReceiverStack.Pop();
                        dataStream.SendAsync(commandRequestOrNull.Command).Wait();
                    }
                }
            }
            catch
            {
            }
        }

        public NovatelPPDriver() : base(GNSSDriverConnectionType.ceBluetooth)
        {

        }
    }
}
