// Stands in for Rg.Plugins.Popup's Android entry points: Popup.Init and Popup.SendBackPressed (the back key closes the top popup page).
using System;
using System.Linq;
using Android.Content;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace Rg.Plugins.Popup
{
    public static class Popup
    {
        public static bool IsInitialized { get; private set; }

        public static Context Context { get; private set; }

        public static void Init(Context context)
        {
            Context = context;
            IsInitialized = true;
        }

        // The activity's back key: with a popup page shown, the top one gets it and is popped unless it keeps it (true); otherwise the handler runs (false).
        public static bool SendBackPressed(Action backPressedHandler = null)
        {
            PopupPage last = PopupNavigation.Instance.PopupStack.LastOrDefault();
            if (last != null)
            {
                if (!last.SendBackButtonPressed())
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        if (PopupNavigation.Instance.PopupStack.Contains(last))
                            await PopupNavigation.Instance.RemovePageAsync(last);
                    });
                return true;
            }
            backPressedHandler?.Invoke();
            return false;
        }
    }
}
