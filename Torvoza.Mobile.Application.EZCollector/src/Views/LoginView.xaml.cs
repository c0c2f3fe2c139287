using Torvoza.Mobile.Application.EZCollector.Interfaces;
using Torvoza.Mobile.Application.EZCollector.ViewModels;
using Torvoza.Mobile.Application.EZCollector.Settings;
using DepLang = Torvoza.Mobile.Application.EZCollector.Resources.Language;

using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using System.Threading.Tasks;
using System.Reflection;
using System.Collections.Generic;

namespace Torvoza.Mobile.Application.EZCollector.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class LoginView : ContentPage, ICollectorNavigation, ICollectorAlertMessage
	{
		private readonly Torvoza.Mobile.Application.EZCollector.Settings.Application AppSettings = Torvoza.Mobile.Application.EZCollector.Settings.Application.Singleton();
		bool Appeared;
		private readonly LoginViewModel m_Model;
		/// <summary>
		/// Upper limit for MainContentWidth: 264 on phones, 450 on other idioms.
		/// </summary>
		double MAINCONTENT_DEFAULT_WIDTH = (Device.Idiom == TargetIdiom.Phone) ? 264 : 450;
		double m_MainContentWidth = (Device.Idiom == TargetIdiom.Phone) ? 264 : 450;
		/// <summary>
		/// Notifies bindings only on a real change, so layout passes that give the same width raise
		/// no PropertyChanged.
		/// </summary>
		public double MainContentWidth
		{
			get
			{
				return m_MainContentWidth;
			}
			set
			{
				if (m_MainContentWidth != value)
				{
					m_MainContentWidth = value;
					OnPropertyChanged(nameof(MainContentWidth));
				}
			}
		}
		private bool showPassword;
		public LoginView()
		{
			InitializeComponent();
			m_Model = new LoginViewModel(this);
			BindingContext = m_Model;
			Appeared = false;
			entryUsername.Unfocused += (sender, e) =>
			{
				var entry = (Entry)sender;
				// Strips surrounding whitespace, so " bob " becomes "bob" before the model reads
				// it.
				entry.Text = entry.Text.Trim();
			};
			entryUsername.Completed += (sender, e) =>
			{
				var entry = (Entry)sender;
				entry.Text = entry.Text.Trim();
			};

			NavigationPage.SetHasNavigationBar(this, false);
			var attribute = Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyCopyrightAttribute), false) as AssemblyCopyrightAttribute;
			if (attribute != null)
			{
				// When "OnPOZ" appears, the text before it is kept and the localized suffix
				// appended, e.g. "ABC OnPOZ" becomes "ABC " plus Login_Copyright.
				int monIndex = attribute.Copyright.IndexOf("OnPOZ");
				if (monIndex == -1)
				{
					labelCopyright.Text = attribute.Copyright;
				}
				else
				{
					string sCopyright = attribute.Copyright.Substring(0, monIndex);

					labelCopyright.Text = sCopyright + DepLang.Login_Copyright;
				}
			}

			OnPozLogo.Source = FFImageLoading.Svg.Forms.SvgImageSource.FromFile("logo_OnPOZ_Collect.svg");
			// iOS gets plain text; other platforms get three spans, the middle one underlined with
			// a tap recognizer bound by name to GoToOnPozComCommand.
			if(Device.RuntimePlatform == Device.iOS)
			{
				labelNewUserInfo.Text = DepLang.Login_NewUserInfo_iOS;
			}
			else
			{

				FormattedString formattedString = new FormattedString();
				formattedString.Spans.Add(new Span { Text = $"{DepLang.Login_NewUser1Of2} " });
				Span secondSpan = new Span { Text = "cloud.fieldportal.example", TextDecorations = TextDecorations.Underline, TextColor = Color.Blue };
				TapGestureRecognizer tapGestureRecognizer = new TapGestureRecognizer();
				tapGestureRecognizer.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("GoToOnPozComCommand"));
				secondSpan.GestureRecognizers.Add(tapGestureRecognizer);
				formattedString.Spans.Add(secondSpan);
				formattedString.Spans.Add(new Span { Text = $" {DepLang.Login_NewUser2Of2}" });
				labelNewUserInfo.FormattedText = formattedString;
			}
		}

		private void ServerPicker_SelectedIndexChanged(object sender, EventArgs e)
		{
			var picker = (Picker)sender;
			// Index 0 picks "Latest", 1 picks "RC", and any other index, including -1 for no
			// selection, picks "Production".
			if (picker.SelectedIndex == 0)
			{
				m_Model.ChangeServer("Latest");
			}
			else if (picker.SelectedIndex == 1)
			{
				m_Model.ChangeServer("RC");
			}
			else
			{
				m_Model.ChangeServer("Production");
			}
		}
		protected async override void OnAppearing()
		{
			base.OnAppearing();
			// Runs on every appearance, before the one-time permission logic.
			await m_Model.CheckLatestVersionAndMaintenance();
			if (!Appeared)
			{
				try
				{
					var backgroundAccessStatus = await Permissions.CheckStatusAsync<Permissions.LocationAlways>();
					if (backgroundAccessStatus != PermissionStatus.Granted)
					{
						await DisplayAlert(DepLang.Alert_BackgroundLocation_Title, DepLang.Alert_BackgroundLocation, DepLang.Alert_Continue);
						backgroundAccessStatus = await Permissions.RequestAsync<Permissions.LocationAlways>();
						// On iOS the settings prompt follows even a granted request.
						if (backgroundAccessStatus != PermissionStatus.Granted || Device.RuntimePlatform == Device.iOS)
						{
							Appeared = true;
							string message = (Device.RuntimePlatform == Device.iOS) ? DepLang.Alert_Location_GoToSettings_iOS :
								(Device.RuntimePlatform == "UWP") ? DepLang.Alert_Location_GoToSettings_UWP : DepLang.Alert_Location_GoToSettings;
							if (await DisplayAlert(DepLang.Alert_Location_Needed, message, DepLang.Alert_LocationSettings, DepLang.Alert_GenericCancel))
							{
								DependencyService.Get<IDeviceSettings>().OpenLocationSettings();
							}
						}
					}
				}
				catch (Exception) { }
			}
			// Set after the first pass, so later appearances skip the permission prompts.
			Appeared = true;
		}

		public async Task NavigateTo(string navigateIdentifier, object optionalParameter = null)
		{
			if (navigateIdentifier == "Main")
			{
				var mainView = new MainView();
				// Inserting MainView beneath this page and then popping leaves MainView on top, so
				// Back cannot return to login. Other identifiers do nothing.
				Navigation.InsertPageBefore(mainView, this);
				await Navigation.PopAsync();
			}
		}

		public async Task<bool> DisplayAlertMessage(string title, string message, string ok, string cancel = null)
		{
			// Stays true for one-button alerts, which return no choice.
			bool result = true;
			if (cancel == null)
			{
				// Marshalled to the main thread so the model can raise alerts from background
				// threads.
				await Device.InvokeOnMainThreadAsync(async () => await DisplayAlert(title, message, ok));
			}
			else
			{
				await Device.InvokeOnMainThreadAsync(async () => result = await DisplayAlert(title, message, ok, cancel));
			}
			return result;
		}

		private void ShowPassword_Tapped(object sender, EventArgs e)
		{
			showPassword = !showPassword;
			entryPassword.IsPassword = !showPassword;
			Dictionary<string, string> replaceStringMap = new Dictionary<string, string>();
			if (showPassword)
			{
				// The regex rewrites the d attribute following id='strikethrough' in the icon's
				// SVG, drawing a diagonal line while the password is visible and clearing it when
				// hidden.
				replaceStringMap.Add(@"regex:(?<=id='strikethrough' ) *d=[""'](.*?)[""']", @"d='M4,18L18,3'");
			}
			else
			{
				replaceStringMap.Add(@"regex:(?<=id='strikethrough' ) *d=[""'](.*?)[""']", @"d=''");
			}
			imageShowPassword.ReplaceStringMap = replaceStringMap;
		}
		protected override void OnSizeAllocated(double width, double height)
		{
			base.OnSizeAllocated(width, height);
			// Narrow screens get a 20-unit margin: width 250 gives 230, while width 300 keeps 264
			// on a phone.
			if (width < MAINCONTENT_DEFAULT_WIDTH)
			{
				MainContentWidth = width - 20;
			}
			else
			{
				MainContentWidth = MAINCONTENT_DEFAULT_WIDTH;
			}
		}
	}
}
