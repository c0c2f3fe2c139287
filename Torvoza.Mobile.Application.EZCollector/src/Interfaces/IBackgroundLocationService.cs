/*
 * Start and stop contract for a background location service.
 */
namespace Torvoza.Mobile.Application.EZCollector.Interfaces
{
    public interface IBackgroundLocationService
    {
        void Start();
        void Stop();
    }
}
