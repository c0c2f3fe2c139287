using System.Threading.Tasks;

namespace Torvoza.Mobile.Application.EZCollector.Interfaces
{
    /// <summary>
    /// NavigateBack has a default body, so an implementer only has to provide NavigateTo.
    /// </summary>
    interface ICollectorNavigation
    {
        Task NavigateTo(string navigateIdentifier, object optionalParameter = null);

        // Back from a page the navigator opened for a choice; nothing to do where no such page is open
        void NavigateBack() { }
    }
}
