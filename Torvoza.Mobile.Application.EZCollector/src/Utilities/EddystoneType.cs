/*
 * Eddystone frame type codes, stepping by 0x10 from UID at 0x00 up to RESERVED at 0x40.
 */
namespace Torvoza.Mobile.Application.EZCollector.Utilities
{
    public enum EddystoneType
    {
        // Eddytone UID
        UID = (0x00),
        URL = (0x10),
        TLM = (0x20),
        EID = (0x30),
        RESERVED = (0x40)
    }
}
