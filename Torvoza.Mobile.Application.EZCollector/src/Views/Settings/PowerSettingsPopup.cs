/*
 * Shows a modal popup that explains the device power options and offers a button that opens the
 * platform's power settings through the IDeviceSettings dependency service. Confirm records in the
 * application settings that this warning should no longer be shown and closes the popup; Cancel
 * only closes it. Clicking the darkened background does not dismiss it, so one of the two buttons
 * must be used.
 */
using System;
using Xamarin.Forms;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Pages;
using Xamarin.CommunityToolkit.Markup;
using Torvoza.Mobile.Application.EZCollector.Resources;
using Torvoza.Mobile.Application.EZCollector.Interfaces;
using DepLang = Torvoza.Mobile.Application.EZCollector.Resources.Language;

namespace Torvoza.Mobile.Application.EZCollector.Views.Settings
{
    /// <summary>
    /// Popup that allows to open the Power Settings on selected devices.
    /// </summary>
    public class PowerSettingsPopup : PopupPage
    {
        /// <summary>
        /// Application settings singleton, used only by Confirm_Clicked to store the choice.
        /// </summary>
        private readonly EZCollector.Settings.Application AppSettings;
        private readonly Label labelMainMessage;
        private readonly Label labelTitle;
    
        public PowerSettingsPopup()
        {
            AppSettings = EZCollector.Settings.Application.Singleton();
            
            // The eight-digit hex is alpha first, so the grey overlay behind the frame is partly
            // transparent.
            BackgroundColor = Color.FromHex("#805C5C5C");
            HasSystemPadding = true;
            // Keeps the popup open on background taps, so the user must choose Confirm or Cancel.
            CloseWhenBackgroundIsClicked = false;

            // A fixed-width, centred white frame holds the title, the two messages with the
            // settings link between them, and the button row.
            var popupFrame = new Frame
            {
                CornerRadius = 10,
                Padding = 10,
                BackgroundColor = Color.White,
                WidthRequest = 300,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,

                // Content = 
                //
                //   StackLayout
                //     - Title
                //     - Message 1
                //     - PowerOptions Button
                //     - Message 2
                //     - StackLayout
                //          - Confirm Button
                //          - Cancel Button

                Content = new StackLayout
                {
                    Children =
                    {
                        new Label
                        {
                            Margin = 10,
                            FontSize = 18,
                            Text = DepLang.Alert_PowerOptions_Title
                        }.Assign(out labelTitle),
                        new Label
                        {
                            Text = DepLang.Alert_PowerOptions_Msg_1Of3,
                            Margin = new Thickness(10, 10, 10, 10),
                            FontSize = 14
                        }.Assign(out labelMainMessage),
                        new Button
                        {
                            Text = " ↪ " + DepLang.Alert_PowerOptions_Msg_2Of3,
                            Margin = new Thickness(10, 0, 10, 0),
                            HorizontalOptions = LayoutOptions.Start,
                            BackgroundColor = Color.Transparent,
                            TextColor = Color.Blue
                        }.Invoke(b => { b.Clicked += GoToPowerOptions_Tapped; }),
                        new Label
                        {
                            Text = DepLang.Alert_PowerOptions_Msg_3Of3,
                            Margin = new Thickness(10, 10, 10, 30),
                            FontSize = 14
                        }.Assign(out labelMainMessage),
                        new StackLayout
                        {
                            Orientation = StackOrientation.Horizontal,
                            Children =
                            {
                                new Button
                                {
                                    // Confirm and Cancel share the horizontal row evenly because
                                    // both fill and expand.
                                    Text = DepLang.Alert_Confirm,
                                    HorizontalOptions = LayoutOptions.FillAndExpand
                                }.Invoke(b => { b.Clicked += Confirm_Clicked; }),
                                new Button
                                {
                                    Text = DepLang.Alert_GenericCancel,
                                    HorizontalOptions = LayoutOptions.FillAndExpand
                                }.Invoke(b => { b.Clicked += Cancel_Clicked; })
                            },
                         },
                    }
                }
            };

            Content = popupFrame;
        }

        /// <summary>
        /// The IDeviceSettings implementation is looked up at tap time and opens the device's power
        /// settings; the popup stays open, so the user can come back and confirm.
        /// </summary>
        private void GoToPowerOptions_Tapped(object sender, EventArgs e)
        {
            var settings = DependencyService.Get<IDeviceSettings>();
            settings.OpenPowerSettings();
        }

        /// <summary>
        /// Closes the popup without changing the setting, so the warning may be shown again later.
        /// </summary>
        private async void Cancel_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopPopupAsync();
        }

        /// <summary>
        /// The flag is set before the popup closes, so it is stored even if closing fails.
        /// </summary>
        private async void Confirm_Clicked(object sender, EventArgs e)
        {
            AppSettings.DoNotShowPowerOptionsWarning = true;

            await Navigation.PopPopupAsync();
        }
    }
}
