/*
 * Builds a fixed 300 by 300 popup that asks the user to hold the phone to an NFC tag. It shows an
 * image and a Cancel button that dismisses the popup with the result "cancel".
 */
using Xamarin.CommunityToolkit.Markup;
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Forms;
namespace Torvoza.Mobile.Application.EZCollector.Views.Collect
{
	class NFCTagPopup : Popup
	{
		internal NFCTagPopup ()
		{
			// Tapping outside cannot close it, so Cancel or a Dismiss call from code ends it.
			IsLightDismissEnabled = false;
			Size = new Size(300, 300);
			Content = new StackLayout()
			{
				Padding = new Thickness(20),
				Children =
				{
					new Label()
					{
						Text = EZCollector.Resources.Language.Collecting_Nfc_ReadyToScan,
						FontSize = 20,
						FontAttributes = FontAttributes.Bold,
						HorizontalOptions = LayoutOptions.Center
					},
					new Image()
					{
						Source = "nfc_Tag_Scan.png",
						HeightRequest = 100,
						WidthRequest = 100
					},
					new Label()
					{
						Text = EZCollector.Resources.Language.Collecting_Nfc_HoldPhone,
						FontSize = 18,
						HorizontalOptions = LayoutOptions.Center
					},
					new Button()
					{
						Text = EZCollector.Resources.Language.Alert_GenericCancel
					}.Invoke(x => x.Clicked += (sender, e) => Dismiss("cancel"))
				}

			};
		}
	}
}
