/*
 * Base class that implements IGNSSClient on top of ViewModelBase. Every GNSS callback is virtual
 * and returns an already completed task, so a view model overrides only the notifications it
 * handles and the rest do nothing. Callers can await any of these methods without checking whether
 * the subclass replaced it.
 */
using Torvoza.Mobile.Library.GNSSDriver;
using System.Threading.Tasks;

namespace Torvoza.Mobile.Application.EZCollector.ViewModels
{
  public class ViewModel_IGNSSClient_Base : ViewModelBase, Torvoza.Mobile.Application.EZCollector.GNSS.IGNSSClient
  {
    /// <summary>
    /// Defaults to false; subclasses can override it to report true.
    /// </summary>
    public virtual bool ActiveWhileAsleep => false;

    /// <summary>
    /// Task.CompletedTask is already finished, so awaiting a callback that is not overridden
    /// continues at once with no work done.
    /// </summary>
    public virtual Task DOPsReceivedAsync(DecodedDOPs Data)
    {
      return Task.CompletedTask;
    }

    public virtual Task PositionReceivedAsync(DecodedPosition Data)
    {
      return Task.CompletedTask;
    }

    public virtual Task SatellitesListReceivedAsync(DecodedSatellitesList Data)
    {
      return Task.CompletedTask;
    }

    public virtual Task SkyPlotReceivedAsync(DecodedSkyPlot Data)
    {
      return Task.CompletedTask;
    }

    public virtual Task SolutionTypeReceivedAsync(DecodedSolutionType Data)
    {
      return Task.CompletedTask;
    }

    public virtual Task SpeedReceivedAsync(DecodedSpeed Data)
    {
      return Task.CompletedTask;
    }

    /// <summary>
    /// Status changes are ignored unless a subclass overrides this.
    /// </summary>
    public virtual Task StatusUpdateAsync(GNSSDriverStatus status)
    {
      return Task.CompletedTask;
    }

    public virtual Task StdDevReceivedAsync(DecodedStdDev Data)
    {
      return Task.CompletedTask;
    }

    public virtual Task TimeReceivedAsync(DecodedRTKTime Data)
    {
      return Task.CompletedTask;
    }

    public virtual Task TimePPReceivedAsync(DecodedPPTime Data)
    {
      return Task.CompletedTask;
    }

    /// <summary>
    /// Interruption, resumption and timeout notifications carry no data; by default they do
    /// nothing.
    /// </summary>
    public virtual Task GNSSDataInterruptedAsync()
    {
      return Task.CompletedTask;
    }

    public virtual Task GNSSDataResumedAsync()
    {
      return Task.CompletedTask;
    }

    public virtual Task GNSSConnectionTimedOut()
    {
      return Task.CompletedTask;
    }

    /// <summary>
    /// Post-processing data is dropped unless a subclass overrides this.
    /// </summary>
    public virtual Task PPDataReceivedAsync(PostProcessingData Data)
    {
      return Task.CompletedTask;
    }

    public virtual Task GNSSSkyPlotInterruptedAsync()
    {
      return Task.CompletedTask;
    }

    public virtual Task LocationExtrasReceivedAsync(MockLocationExtraData Data)
    {
      return Task.CompletedTask;
    }
  }
}
