/*
 * Wires up a Bluetooth receiver driver. The binary and NMEA finders split the byte stream into
 * logs, the listed decoders turn those logs into decoded data, and the flex command manager
 * schedules configuration commands. Each ProcessRawDataAsync call runs one pass: tick the command
 * timers, read one chunk, parse it, then send every queued command.
 */
using System;
using System.Threading.Tasks;

namespace Torvoza.Mobile.Library.GNSSDriver.Dalnofen
{
    internal class BadElfFlexPPDriver : GNSSDriverAbstract
    {

        protected override void CreateLogFinders()
        {
            m_LogManager.AddFinder(new DalnofenFinder());
            m_LogManager.AddFinder(new NMEA.NMEAFinder());
        }

        protected override void CreateLogDecoders()
        {
            m_LogManager.AddDecoder(new OrbitDecoder());
            m_LogManager.AddDecoder(new Obs16Decoder());
            m_LogManager.AddDecoder(new NMEA.GGADecoder());
            m_LogManager.AddDecoder(new NMEA.GSTDecoder());
            m_LogManager.AddDecoder(new NMEA.VTGDecoder());
            m_LogManager.AddDecoder(new NMEA.GSADecoder());
            m_LogManager.AddDecoder(new NMEA.GSVDecoder());
        }

        protected override void CreateCommandManager()
        {
            m_CommandManager = new BadElfFlexPPCommandManager();
            // Requests raised by the manager are handled by the inherited CommandRequested
            // handler.
            m_CommandManager.CommandRequests += CommandRequested;
        }


        public BadElfFlexPPDriver():base(GNSSDriverConnectionType.ceBluetooth)
        {
        }

        public override async Task ProcessRawDataAsync(object GNSSSource)
        {
            try
            {
                // Sources that are not an IGNSSDataStream are ignored. Any exception during the
                // pass is swallowed, and the call completes normally.
                IGNSSDataStream dataStream = GNSSSource as IGNSSDataStream;
                if (dataStream != null)
                {   // Expect serial stream.
                    await ProcessStreamData(dataStream);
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
                // Timers are ticked before the read, so a command raised here can be sent in this
                // same pass.
                m_CommandManager.TickCommandsInTime();

                if (dataStream.Connected == true)
                {
                    IGNSSDataReceived receiveResult = await dataStream.ReceiveAsync();
                    // Only a successful read that carries data reaches the log manager. A failed
                    // or empty read skips parsing, but queued commands are still sent.
                    if (receiveResult.Status == GNSSDataStatus.eOK && receiveResult.Data != null)
                    {
                        m_LogManager.ParseStream(receiveResult);
                    }


                    // Pop takes the most recently pushed command first. Each send is blocked on
                    // with Wait, so commands go out one at a time in that order.
                    while (m_CommandsToSendToReceiverStack.Count > 0)
                    {
                        CommandRequiredEventArgs command = m_CommandsToSendToReceiverStack.Pop();
                        dataStream.SendAsync(command.Command).Wait();
                    }
                }
            }
            catch
            {
            }

        }

    }
}
