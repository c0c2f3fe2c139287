using System.Threading.Tasks;
using Xamarin.Forms;

namespace Torvoza.Mobile.Application.EZCollector.Interfaces
{
    /// <summary>
    /// Abstration for JavaScript command in a Web View
    /// </summary>
    interface IJavaSriptCommand
    {
        /// <summary>
        /// Evaluates a JavaScript command
        /// </summary>
        /// <param name="Command">JavaScript command</param>
        /// <param name="OnlyIfVisible">Flags it the command needs the element to be visible</param>
        Task<bool> EvalJavaScriptCommand(string Command, bool OnlyIfVisible = false);

    }
}
