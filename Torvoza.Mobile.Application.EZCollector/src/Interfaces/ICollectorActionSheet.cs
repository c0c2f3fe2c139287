/*
 * Shows an action sheet with cancel, destructive and extra buttons, returning a string.
 */
using System.Threading.Tasks;

namespace Torvoza.Mobile.Application.EZCollector.Interfaces
{
    interface ICollectorActionSheet
    {
        Task<string> DisplayActions(string Title, string Cancel, string Destruction, params string[] Buttons);
    }
}
