/*
 * Identifies receiver models. Values count up from zero in declaration order, so inserting a
 * member renumbers every member after it.
 */
namespace Torvoza.Mobile.Library.GNSSDriver
{
    public enum GNSSDeviceModel : int
    {
        NMEACompatible = 0,
        EOSArrow,           // Trimble NMEA
        JuniperGeode,       // NMEA
        DalnofenCompatible,
        SubX,               // Binary
        SXblue,
        Septentrio,
        BadElfFlex,         // NMEA
        BadElfSurveyor,     // Binary proprietary
        CHCNAVi73,
        UBloxM8Compatible,
    }
}
