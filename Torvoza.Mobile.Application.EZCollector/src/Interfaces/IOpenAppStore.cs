/*
 * Single-method contract for opening the app store.
 */
namespace Torvoza.Mobile.Application.EZCollector.Interfaces
{
    public interface IOpenAppStore
    {
        void Open();
    }
}
