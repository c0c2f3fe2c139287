/*
 * Driver kinds. Members named with PP are numbered from 100 upward, and the others count up from
 * zero.
 */
namespace Torvoza.Mobile.Library.GNSSDriver
{
    public enum GNSSDriverReceiverType : int
    {
        ceNone = 0,
        ceInternalAPI,
        ceNMEA,
        ceSeptentrioNMEA,
        ceAltusAPS3NMEA,
        ceDalnofenPP = 100,
        ceSubXPP = 101,
        ceSeptentrioPP = 102,
        ceAltusAPS3PP = 103,
        ceBadElfFlexPP = 104,
        ceBadElfSurveyorPP = 105,
        ceNovatelPP = 106,
        ceUbloxM8PP = 107
    }
}
