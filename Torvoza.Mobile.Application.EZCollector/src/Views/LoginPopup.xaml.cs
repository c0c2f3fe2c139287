/*
 * Login popup whose view model receives the page as its navigation handler and closes it by asking
 * NavigateTo for "Pop". Tapping the background also closes the popup. The show-password toggle
 * flips the entry's masking and rewrites the eye icon's SVG through a regex replace map.
 */
using Torvoza.Mobile.Application.EZCollector.Interfaces;
using Torvoza.Mobile.Application.EZCollector.ViewModels;
using FFImageLoading.Svg.Forms;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Pages;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Torvoza.Mobile.Application.EZCollector.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginPopup : PopupPage, ICollectorNavigation
    {
        /// <summary>
        /// Starts false, so the password begins masked.
        /// </summary>
        bool m_ShowPassword = false;

        public LoginPopup()
        {
            InitializeComponent();

            BindingContext = new LoginViewModel(this);
        }

        public async Task NavigateTo(string navigateIdentifier, object optionalParameter = null)
        {
            // Any other identifier does nothing.
            if (navigateIdentifier == "Pop")
            {
                await Navigation.PopPopupAsync();
            }
        }

        void BackgroundTapped(object sender, EventArgs e)
        {
            Navigation.PopPopupAsync();
        }

        void DummyTappedEvent(object sender, EventArgs e)
        {

        }

        void ShowPassword_Tapped(object sender, EventArgs e)
        {
            m_ShowPassword = !m_ShowPassword;

            entryPassword.IsPassword = !m_ShowPassword;

            Dictionary<string, string> replaceMap = new Dictionary<string, string>();
            if (m_ShowPassword)
            {
                // The lookbehind matches the d attribute after id='strikethrough' and sets it to a
                // line from (4,18) to (18,3).
                replaceMap.Add(@"regex:(?<=id='strikethrough' ) *d=[""'](.*?)[""']", "d='M4,18L18,3'");
            }
            else
            {
                // An empty path hides the strikethrough while the password is masked.
                replaceMap.Add(@"regex:(?<=id='strikethrough' ) *d=[""'](.*?)[""']", "d=''");
            }

            imageShowPassword.ReplaceStringMap = replaceMap;
        }
    }
}
