/*
 * Configures the flex receiver's schedule by keeping the base commands and then appending two
 * writeSettings requests. The first is the iOS session setup, due every 86400 s (one day). The
 * second is the raw-output request, re-sent after 5 s without observation or orbit logs.
 */
namespace Torvoza.Mobile.Library.GNSSDriver.Dalnofen
{
    internal class BadElfFlexPPCommandManager : CommandManagerAbstract
    {
        protected override void GenerateCommands()
        {
            base.GenerateCommands();
            m_Commands.Add(new BadElfFlexLogRequest(DalnofenLogHelper.csLog_BadElfIosProtocol, 60*60*24));
            m_Commands.Add(new BadElfFlexLogRequest(DalnofenLogHelper.csLog_BadElfAllRaw, 5));
        }
    }
}
