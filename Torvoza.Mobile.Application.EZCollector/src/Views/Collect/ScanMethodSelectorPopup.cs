/*
 * Shows a fixed-size popup listing scan methods under a header item. NFC, barcode and Bluetooth
 * beacon items each close the popup with their own string as the result. The header item has no
 * tap handler. The constructor flags hide an item together with the separator line that belongs to
 * it.
 */
using System;
using Torvoza.Mobile.Application.EZCollector.CustomControls;
using Torvoza.Mobile.Application.EZCollector.Resources;
using Xamarin.CommunityToolkit.Markup;
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Forms;
namespace Torvoza.Mobile.Application.EZCollector.Views.Collect
{
    class ScanMethodSelectorPopup : Popup
    {
        internal ScanMethodSelectorPopup(bool withBarcode = true, bool withNfc = true, bool withBleBeacon = true)
        {
            // The size stays the same whatever the flags hide, so hidden items leave empty space
            // instead of shrinking the popup.
            this.Size = new Size(300, 180);
            this.Content = new StackLayout { Padding = new Thickness(10), Spacing = 0,
                Children = 
                {
                    new CustomListItem(){ImageFileName = "Button_Collect_Find.png", Title = Language.Collect_FeatureFilter_ScanAndSearch, FontAttributes = FontAttributes.Italic },
                    new CustomListItem(){ImageFileName = "icon_Collect_NfcTag.png", Title = Language.Collect_FeatureFilter_NfcTag, Margin=new Thickness(30,0, 0, 0),IsVisible=withNfc}.Invoke(x=> x.TapGesture.Tapped += Nfc_Tapped),
                    new StackLayout{ HeightRequest = 1, BackgroundColor = Color.FromHex("#EEEEEE"),Margin=new Thickness(30,0, 0, 0),IsVisible=withNfc},
                    new CustomListItem(){ImageFileName = "icon_Collect_Scan.png", Title = Language.Collect_FeatureFilter_Barcode, Margin=new Thickness(30,0, 0, 0),IsVisible=withBarcode}.Invoke(x=> x.TapGesture.Tapped += Barcode_Tapped),
                    new StackLayout{ HeightRequest = 1, BackgroundColor = Color.FromHex("#EEEEEE"),Margin=new Thickness(30,0, 0, 0),IsVisible=withBarcode},
                    new CustomListItem(){ImageFileName = "icon_Collect_Beacon.png", Title = Language.Collect_FeatureFilter_BluetoothBeacon, Margin=new Thickness(30,0, 0, 0),IsVisible=withBleBeacon}.Invoke(x=> x.TapGesture.Tapped += Beacon_Tapped),
                 

                }
            };
        }

        /// <summary>
        /// The string passed to Dismiss is the popup's result, and callers have to match it
        /// exactly; for example, tapping the NFC item completes the popup with "nfc".
        /// </summary>
        private void Nfc_Tapped(object sender, EventArgs e) => Dismiss("nfc");
        private void Barcode_Tapped(object sender, EventArgs e) => Dismiss("barcode");
        private void Beacon_Tapped(object sender, EventArgs e) => Dismiss("bluetoothbeacon");

    }
}
