/*
 * Hides the soft keyboard for the current activity, taken from the CurrentActivity plugin, using
 * the window token of that activity's decor view.
 */
using Torvoza.Mobile.Application.EZCollector.Interfaces;
using Plugin.CurrentActivity;
using Android.Content;
using Android.Views.InputMethods;

[assembly: Xamarin.Forms.Dependency(typeof(Torvoza.Mobile.Application.EZCollector.Droid.Interface.ForceKeyboardDismissalServiceAndroid))]


namespace Torvoza.Mobile.Application.EZCollector.Droid.Interface
{
    public class ForceKeyboardDismissalServiceAndroid : IForceKeyboardDismissalService
    {
        public void DismissKeyboard()
        {
            var inputMethodManager = InputMethodManager.FromContext(CrossCurrentActivity.Current.Activity.ApplicationContext);

            if (inputMethodManager != null)
            {
                // NotAlways hides the keyboard unless it was shown with the forced flag.
                inputMethodManager.HideSoftInputFromWindow(CrossCurrentActivity.Current.Activity.Window.DecorView.WindowToken, HideSoftInputFlags.NotAlways);
            }
        }
    }
}
