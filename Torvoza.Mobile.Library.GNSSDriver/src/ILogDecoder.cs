/*
 * Decoder contract: CanDecode tests a raw log, and the decoders here return null from Decode when
 * CanDecode fails.
 */
namespace Torvoza.Mobile.Library.GNSSDriver
{
    interface ILogDecoder
    {
        bool CanDecode(RawLog InputLog);
        DecodedLog Decode(RawLog InputLog);
    }
}
