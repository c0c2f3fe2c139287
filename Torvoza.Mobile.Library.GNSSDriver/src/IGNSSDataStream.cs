/*
 * Byte transport the driver polls: it checks Connected, awaits one received chunk, and sends
 * command bytes.
 */
using System.Threading.Tasks;

namespace Torvoza.Mobile.Library.GNSSDriver
{
    interface IGNSSDataStream
    {
        bool Connected { get; }
        Task<IGNSSDataReceived> ReceiveAsync();
        Task<GNSSDataStatus> SendAsync(byte[] DataToSend);
    }
}
