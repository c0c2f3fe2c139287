using System.Threading.Tasks;

namespace Torvoza.Mobile.Application.EZCollector.Interfaces
{
    interface ICollectorNavigation
    {
        Task NavigateTo(string navigateIdentifier, object optionalParameter = null);
    }
}
