using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Pages;
using System;
using System.IO;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using CT = Xamarin.CommunityToolkit.Core;
using Torvoza.Mobile.Library.FileAccess;
using Torvoza.Mobile.Application.EZCollector.DataManagement;

namespace Torvoza.Mobile.Application.EZCollector.Views.Collect
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SoundPlayerPopup : PopupPage
    {
        public SoundPlayerPopup(string filePath)
        {
            string[] validExtensions = {
                                            ".wav", ".mid", ".midi", ".wma", ".mp3", ".ogg", ".m4a", ".mp4"
                                        };

            InitializeComponent();

            bool hasSoundProblems = false;
            if (File.Exists(filePath) && new FileInfo(filePath).Length > 0 && Array.IndexOf(validExtensions, Path.GetExtension(filePath).ToLowerInvariant()) != -1)
            {
                try
                {
                    soundPlayer.Source = CT.MediaSource.FromFile(filePath);
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine(ex.Message);
                    hasSoundProblems = true;
                }
            }
            else
            {
                hasSoundProblems = true;
            }

            if (hasSoundProblems)
            {
                gridInfo.IsVisible = labelNoSound.IsVisible = true;
                
            }
        }

        

        private void BackgroundTapped(object sender, EventArgs e)
        {
            Navigation.PopPopupAsync();
        }
    }
}
