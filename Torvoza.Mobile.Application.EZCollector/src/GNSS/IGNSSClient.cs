/*
 * Callback contract for receivers of GNSS driver output, with one async method per decoded data
 * kind (time, position, speed, deviation, DOPs, solution type, satellites, sky plot, location
 * extras, post-processing data). Further methods report driver status and data interruption,
 * resumption and timeout. Callers can only read ActiveWhileAsleep.
 */
using System.Threading.Tasks;
using Torvoza.Mobile.Library.GNSSDriver;

namespace Torvoza.Mobile.Application.EZCollector.GNSS
{
    interface IGNSSClient
    {
        bool ActiveWhileAsleep { get; }


        Task StatusUpdateAsync(GNSSDriverStatus status);
        Task TimeReceivedAsync(DecodedRTKTime Data);
        Task TimePPReceivedAsync(DecodedPPTime Data);
        Task PositionReceivedAsync(DecodedPosition Data);
        Task SpeedReceivedAsync(DecodedSpeed Data);
        Task StdDevReceivedAsync(DecodedStdDev Data);
        Task DOPsReceivedAsync(DecodedDOPs Data);
        Task SolutionTypeReceivedAsync(DecodedSolutionType Data);
        Task SatellitesListReceivedAsync(DecodedSatellitesList Data);
        Task SkyPlotReceivedAsync(DecodedSkyPlot Data);
        Task LocationExtrasReceivedAsync(MockLocationExtraData Data);


        Task PPDataReceivedAsync(PostProcessingData Data);

        Task GNSSDataInterruptedAsync();
        Task GNSSDataResumedAsync();
        Task GNSSConnectionTimedOut();
        Task GNSSSkyPlotInterruptedAsync();
    }
}
