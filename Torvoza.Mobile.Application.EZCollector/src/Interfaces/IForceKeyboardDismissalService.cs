/*
 * Single-method contract for forcing the on-screen keyboard to close.
 */
namespace Torvoza.Mobile.Application.EZCollector.Interfaces
{
    public interface IForceKeyboardDismissalService
    {
        void DismissKeyboard();
    }
}
