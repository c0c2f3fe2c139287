/*
 * Shows an alert with a title, message and Ok text; Cancel is optional and the result is a bool.
 */
using System.Threading.Tasks;

namespace Torvoza.Mobile.Application.EZCollector.Interfaces
{
    interface ICollectorAlertMessage
    {
        Task<bool> DisplayAlertMessage(string Title, string Message, string Ok, string Cancel = null);
    }
}
