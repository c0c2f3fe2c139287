/*
 * Kinds of decoded content a driver reports. Values count up from zero in declaration order, so
 * inserting a member renumbers the ones after it.
 */
namespace Torvoza.Mobile.Library.GNSSDriver
{
    public enum GNSSDecodedLogType : int
    {
        ceUnknown = 0,
        ceRTK_Time,
        cePP_Time,
        cePosition,
        ceSpeedAndHeading,
        ceSolutionType,
        ceStdDev_Sigma,
        ceDops,
        ceSatellitesList,
        ceSkyPlot,
        cePostProcessingData,
        ceMockExtras
    }
}
