/*
 * Builds the settings screen where the user chooses the GNSS receiver source: the current
 * connection, the device's internal receiver, paired Bluetooth receivers, and network or serial
 * connections. The page binds to a view model obtained from ViewModelManager. It rebuilds its
 * Bluetooth list whenever that model sends "BTDevicesListLoaded", and it pushes selector pages or
 * shows dialogs when items are tapped. All tap handlers share one userTappedItem flag, which
 * ignores further taps until 500 ms after a tap is handled, so a double tap cannot push two pages.
 * Leaving through the back action broadcasts "GNSSDeviceChanged", drops the subscription, detaches
 * the model and saves the RTK choice to application settings.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using Torvoza.Mobile.Application.EZCollector.CustomControls;
using Torvoza.Mobile.Application.EZCollector.ViewModels.Settings;
using Torvoza.Mobile.Application.EZCollector.ViewModels;
using Torvoza.Mobile.Application.EZCollector.Interfaces;
using Torvoza.Mobile.Library.GNSSDriver;
using Torvoza.Mobile.Application.EZCollector.Settings;
using Torvoza.Mobile.Application.EZCollector.DataManagement;
using Xamarin.CommunityToolkit.Markup;

namespace Torvoza.Mobile.Application.EZCollector.Views.Settings
{
	/// <summary>
	/// Derives from the back-intercepting page so that CustomBackButtonAction runs its cleanup
	/// before the page is left.
	/// </summary>
	public class GNSSDevicePage : ContentPageWithBackIntercept
	{
		/// <summary>
		/// Used as BindingContext, so path bindings such as "CurrentGNSSConnection.Description" and
		/// "RTKSelected" resolve against this model.
		/// </summary>
		private readonly GNSSDeviceViewModel m_Model;
		private readonly EZCollector.Settings.Application AppSettings;
		private readonly CollectManager Manager;
		/// <summary>
		/// These item references are filled by Assign inside the layout initializer, so they can be
		/// used only after Content has been built.
		/// </summary>
		private CustomListItem currentReceiverListItem;
		private CustomListItem internalReceiverListItem;
		private CustomListItem networkReceiverListItem;
		private CustomListItem serialReceiverListItem;
		/// <summary>
		/// Starts empty; ConstructBluetoothDevicesMenu clears and refills it each time the model
		/// reports a loaded device list.
		/// </summary>
		private readonly StackLayout listBluetoothDevices;
		/// <summary>
		/// Debounce flag shared by every tap handler. It is set at the start of a handled tap and
		/// cleared 500 ms after that tap's work is started or finished, and any tap arriving while
		/// it is true is dropped.
		/// </summary>
		private bool userTappedItem = false;

		public GNSSDevicePage()
		{
			Manager = CollectManager.Instance();
			this.m_Model = ViewModelManager.GetGNSSDeviceViewModel();
			AppSettings = EZCollector.Settings.Application.Singleton();
			this.BindingContext = this.m_Model;
			Title = EZCollector.Resources.Language.Setting_GNSS_Device;
			// Builds the sections in this order: source header, current connection, RTK toggle,
			// internal receiver, Bluetooth list, network and serial. The internal receiver section
			// is hidden when the current source is already internal, and the network and serial
			// sections follow ShowNetworkConnection and ShowSerialConnection. The current item's
			// value shows "PP" when HasPostProcessing is true and is empty otherwise.
			var mainStackLayout = new StackLayout()
			{
				Margin = new Thickness(12, 0, 12, 0),
				Children =
				{
					new StackLayout{
						Orientation = StackOrientation.Horizontal,
						Children =
						{
							new AutoSizeLabel(){Text=EZCollector.Resources.Language.Setting_GNSS_Source, HorizontalOptions =LayoutOptions.FillAndExpand, Margin=new Thickness (0,10,0,10), FontAttributes=FontAttributes.Bold,PhoneFontSize=16 },
							new Button {WidthRequest = 30, HeightRequest = 30, CornerRadius = 15, BorderWidth = 1, BorderColor = Color.Gray, Text = "?", Padding = 0, BackgroundColor= Color.Transparent, VerticalOptions = LayoutOptions.Center, HorizontalOptions=LayoutOptions.End}.Invoke(b=> b.Clicked += RTK_Info_Button_Clicked)
						}
					},
					new CustomListItem().Bind(CustomListItem.ImageFileNameProperty,"CurrentGNSSConnection.ImageFilename").Bind(CustomListItemBasic.TitleProperty,"CurrentGNSSConnection.Description").Bind(CustomListItemBasic.SubTitleProperty,"GNSSConnectionStatus").Bind<CustomListItem, bool, string>(CustomListItem.ValueProperty, "CurrentGNSSConnection.HasPostProcessing", convert: (hasPP) => hasPP ? "PP" : "").Assign(out currentReceiverListItem),

					new CustomListItem{Title=EZCollector.Resources.Language.Setting_GNSS_RTKMode, Margin = new Thickness(40,0,0,0)}.Bind(CustomListItem.BooleanValueProperty, "RTKSelected", BindingMode.TwoWay),
					new AutoSizeLabel(){
								Text=EZCollector.Resources.Language.Setting_GNSS_ThisDevice,
								Margin= new Thickness(0,10,0,10),
								FontAttributes=FontAttributes.Bold,
								PhoneFontSize=16,
					}.Bind(IsVisibleProperty, "CurrentGNSSIsNotInternal"),
					new CustomListItem{
						ImageFileName="icon_smartphone.svg",
						Title= EZCollector.Resources.Language.Setting_GNSS_InternalReceiver,
					}.Bind(IsVisibleProperty,"CurrentGNSSIsNotInternal").Assign(out internalReceiverListItem),
					new StackLayout {
						Orientation = StackOrientation.Horizontal,
						Children =
						{
							new AutoSizeLabel(){Text=EZCollector.Resources.Language.Setting_GNSS_BTDevices, HorizontalOptions =LayoutOptions.FillAndExpand, Margin=new Thickness (0,10,0,10), FontAttributes=FontAttributes.Bold,PhoneFontSize=16 },
							new Button {WidthRequest = 30, HeightRequest = 30, CornerRadius = 15, BorderWidth = 1, BorderColor = Color.Gray, Text = "?", Padding = 0, BackgroundColor= Color.Transparent, VerticalOptions = LayoutOptions.Center, HorizontalOptions=LayoutOptions.End}.Invoke(b=> b.Clicked += Info_Button_Clicked)
						}
					},
					new StackLayout().Assign(out listBluetoothDevices),
					new StackLayout{
						Orientation = StackOrientation.Horizontal,
						Children =
						{
							new AutoSizeLabel(){Text=EZCollector.Resources.Language.Setting_GNSS_Network_TCPIP, HorizontalOptions =LayoutOptions.FillAndExpand, Margin=new Thickness (0,10,0,10), FontAttributes=FontAttributes.Bold,PhoneFontSize=16 },
							new Button {WidthRequest = 30, HeightRequest = 30, CornerRadius = 15, BorderWidth = 1, BorderColor = Color.Gray, Text = "?", Padding = 0, BackgroundColor= Color.Transparent, VerticalOptions = LayoutOptions.Center, HorizontalOptions=LayoutOptions.End}.Invoke(b=> b.Clicked += Network_Info_Button_Clicked)
						}
					}.Bind(IsVisibleProperty, nameof(m_Model.ShowNetworkConnection)),
					new CustomListItem{
						ImageFileName="icon_TCPIP_Network.png"
					}.Bind(IsVisibleProperty,nameof(m_Model.ShowNetworkConnection)).Bind(CustomListItemBasic.TitleProperty,"NetworkConnection.Description").Assign(out networkReceiverListItem),
					new StackLayout{
						Orientation = StackOrientation.Horizontal,
						Children =
						{
							new AutoSizeLabel(){Text=EZCollector.Resources.Language.Setting_GNSS_SerialPortDevice, HorizontalOptions =LayoutOptions.FillAndExpand, Margin=new Thickness (0,10,0,10), FontAttributes=FontAttributes.Bold,PhoneFontSize=16 },
							new Button {WidthRequest = 30, HeightRequest = 30, CornerRadius = 15, BorderWidth = 1, BorderColor = Color.Gray, Text = "?", Padding = 0, BackgroundColor= Color.Transparent, VerticalOptions = LayoutOptions.Center, HorizontalOptions=LayoutOptions.End}.Invoke(b=> b.Clicked += Serial_Info_Button_Clicked)
						}
					}.Bind(IsVisibleProperty, nameof(m_Model.ShowSerialConnection)),
					new CustomListItem{
						ImageFileName="icon_Settings_SerialPort.svg"
					}.Bind(IsVisibleProperty,nameof(m_Model.ShowSerialConnection)).Bind(CustomListItemBasic.TitleProperty,"SerialConnection.Description").Assign(out serialReceiverListItem),
				}
			};
			// Wrapped in a ScrollView so a long Bluetooth list stays reachable.
			Content = new ScrollView
			{
				Content = mainStackLayout
			};

			// Recognizers are attached here because the list item fields only exist once the
			// initializer above has completed.
			var internalReceiverTapGestureRecognizer = new TapGestureRecognizer();
			internalReceiverTapGestureRecognizer.Tapped += InternalReceiver_Tapped;
			internalReceiverListItem.GestureRecognizers.Add(internalReceiverTapGestureRecognizer);

			var currentReceiverTapGestureRecognizer = new TapGestureRecognizer();
			currentReceiverTapGestureRecognizer.Tapped += CurrentReceiver_Tapped;
			currentReceiverListItem.GestureRecognizers.Add(currentReceiverTapGestureRecognizer);

			var networkReceiverTapGestureRecognizer = new TapGestureRecognizer();
			networkReceiverTapGestureRecognizer.Tapped += NetworkConnection_Tapped;
			networkReceiverListItem.GestureRecognizers.Add(networkReceiverTapGestureRecognizer);

			var serialReceiverTapGestureRecognizer = new TapGestureRecognizer();
			serialReceiverTapGestureRecognizer.Tapped += SerialReceiverTapGesture_Tapped;
			serialReceiverListItem.GestureRecognizers.Add(serialReceiverTapGestureRecognizer);

			// The availability flag is set before Initialize and cleared again in the back action,
			// so the model can tell whether this page is showing.
			this.m_Model.AssociatedPageIsAvailable = true;
			this.m_Model.Initialize();

			// The flag is set just before it is checked, so the back action below is always
			// installed.
			this.EnableBackButtonOverride = true;
			if (this.EnableBackButtonOverride)
			{
				// Back action order: notify listeners, stop list rebuilds, detach the model,
				// persist RTK, then pop. RTK_Selected is written to settings only on this path.
				CustomBackButtonAction = async () =>
				{
					MessagingCenter.Send(this, "GNSSDeviceChanged");
					MessagingCenter.Unsubscribe<GNSSDeviceViewModel>(this, "BTDevicesListLoaded");
					this.m_Model.AssociatedPageIsAvailable = false;
					AppSettings.GNSS.RTK_Selected = m_Model.RTKSelected;
					// On UWP the page is not popped here.
					if (Device.RuntimePlatform != "UWP")
					{
						await Navigation.PopAsync();
					}
				};
			}
			// ConstructBluetoothDevicesMenu moves the rebuild onto the main thread itself, so this
			// callback can run on any thread.
			MessagingCenter.Subscribe<GNSSDeviceViewModel>(this, "BTDevicesListLoaded", (sender) =>
			{
				ConstructBluetoothDevicesMenu();
			});
		}

		/// <summary>
		/// Three gates come before the switch. A project restricted to External or ExternalWithPP
		/// gets a blocked alert, active collect mode gets a warning, and otherwise the user must
		/// confirm. Only a confirmed switch closes an open session, connects, and refreshes the
		/// session list.
		/// </summary>
		async private Task AskConnectToInternalReceiver()
		{
			//Are they not allowed to use internal receiver
			if (Manager.MySelectedProject.ProjectParameters.GNSSSourceRestriction == Common.Project.GNSSSourceRestrictionDefinition.External || Manager.MySelectedProject.ProjectParameters.GNSSSourceRestriction == Common.Project.GNSSSourceRestrictionDefinition.ExternalWithPP)
			{
				await DisplayAlert("", EZCollector.Resources.Language.Alert_GNSS_InternalReceiverBlocked, EZCollector.Resources.Language.Alert_GenericOK);
				return;
			}
			//Are they currently collecting, do not let them...

			if (Manager.IsInCollectMode)
			{
				await DisplayAlert(EZCollector.Resources.Language.Alert_UnsavedChanges_Title, EZCollector.Resources.Language.Alert_GNSSDevice_IsCollecting, EZCollector.Resources.Language.Alert_GenericOK);
				return;
			}
			if (await DisplayAlert("", EZCollector.Resources.Language.Alert_GNSS_ConnectInternal, EZCollector.Resources.Language.Alert_GenericOK, EZCollector.Resources.Language.Alert_GenericCancel))
			{
				// The open state is read once, so the same value decides both closing the session
				// before the switch and rebuilding the session list after it.
				var SessionOpen = Manager.MySelectedProject.SessionIsOpen;
				if (SessionOpen)
				{
					Manager.MySelectedProject.CloseSession();
				}

				this.m_Model.ConnectToInternalReceiver();

				if (SessionOpen)
				{
					Manager.MySelectedProject.UpdateSessionList(SessionUpdateModeEnum.CreateNewIfNeededAndNoLock);
				}

			}
		}

		/// <summary>
		/// On an ignored tap the selection is still cleared so the row does not stay highlighted.
		/// The empty catch and the finally block ensure the flag is reset 500 ms later even if a
		/// dialog or navigation throws.
		/// </summary>
		private async void ListBTDevices_ItemTapped(object sender, ItemTappedEventArgs e)
		{
			if (userTappedItem == true)
			{
				((ListView)sender).SelectedItem = null;
				return;
			}
			userTappedItem = true;
			try
			{
				// On UWP this branch only checks Bluetooth availability, and only when the
				// configured connection type is Bluetooth. The navigation in the final else is
				// reached only on other platforms where Bluetooth is enabled.
				if (Device.RuntimePlatform == "UWP")
				{
					if (AppSettings.GNSS.ConnectionType == GNSSDriverConnectionType.ceBluetooth)
					{
						if (await DependencyService.Get<IDeviceSettings>().IsBluetoothEnabledAsync() == false)
						{

							if (await DisplayAlert(EZCollector.Resources.Language.Alert_Bluetooth_Needed, EZCollector.Resources.Language.Alert_Bluetooth_GoToSettings, EZCollector.Resources.Language.Alert_GenericOK, EZCollector.Resources.Language.Alert_GenericCancel))
							{
								DependencyService.Get<IDeviceSettings>().OpenBluetoothSettings();
							}

						}
					}
				}
				else if (DependencyService.Get<IDeviceSettings>().IsBluetoothEnabled() == false)
				{

					if (await DisplayAlert(EZCollector.Resources.Language.Alert_Bluetooth_Needed, EZCollector.Resources.Language.Alert_Bluetooth_GoToSettings, EZCollector.Resources.Language.Alert_GenericOK, EZCollector.Resources.Language.Alert_GenericCancel))
					{
						DependencyService.Get<IDeviceSettings>().OpenBluetoothSettings();
					}
				}
				else
				{
					// A null selection means the tap produced no item, and nothing is pushed.
					var SelectedBTDeviceDriver = (GNSSDriverInfo)((ListView)sender).SelectedItem;
					if (SelectedBTDeviceDriver != null)
					{
						Device.BeginInvokeOnMainThread(async () =>
						{
							await Navigation.PushAsync(new BTDeviceSelectorPage(SelectedBTDeviceDriver, false));
						});
					}

				}


				((ListView)sender).SelectedItem = null;
			}
			catch
			{
			}
			finally
			{
				await Task.Delay(500);
				userTappedItem = false;
			}
		}

		/// <summary>
		/// Because the dialog sequence is awaited, the flag stays set for the whole confirmation
		/// flow plus 500 ms.
		/// </summary>
		private async void InternalReceiver_Tapped(object sender, EventArgs e)
		{
			if (userTappedItem == true)
			{
				return;
			}
			userTappedItem = true;
			try
			{
				await AskConnectToInternalReceiver();
			}
			catch
			{
			}
			finally
			{
				await Task.Delay(500);
				userTappedItem = false;
			}
		}


		/// <summary>
		/// Dispatches on the saved connection type. Internal re-runs the connection dialog, and
		/// Bluetooth opens the selector on CurrentGNSSConnection. Network and serial open their
		/// selectors on NetworkConnection and SerialConnection, but only when CurrentGNSSConnection
		/// is non-null. Any other case does nothing, and each early return still runs the finally
		/// block.
		/// </summary>
		private async void CurrentReceiver_Tapped(object sender, EventArgs e)
		{
			//Has the user already tapped item and is waiting for the navigation?
			if (userTappedItem == true)
			{
				return;
			}
			userTappedItem = true;
			try
			{
				if (AppSettings.GNSS.ConnectionType == GNSSDriverConnectionType.ceInternalAPI)
				{
					await AskConnectToInternalReceiver();
					return;
				}
				//External Bluetooth
				if (AppSettings.GNSS.ConnectionType == GNSSDriverConnectionType.ceBluetooth && m_Model.CurrentGNSSConnection != null)
				{
					// The push is queued and not awaited, so the 500 ms reset starts right away
					// and that window alone blocks a second push.
					Device.BeginInvokeOnMainThread(async () =>
					{
						await Navigation.PushAsync(new BTDeviceSelectorPage(m_Model.CurrentGNSSConnection, true));
					});
					return;
				}
				if (AppSettings.GNSS.ConnectionType == GNSSDriverConnectionType.ceNetwork && m_Model.CurrentGNSSConnection != null)
				{
					Device.BeginInvokeOnMainThread(async () =>
					{
						await Navigation.PushAsync(new NetworkDeviceSelectorPage(m_Model.NetworkConnection, true));
					});
					return;
				}
				if (AppSettings.GNSS.ConnectionType == GNSSDriverConnectionType.ceSerial && m_Model.CurrentGNSSConnection != null)
				{
					Device.BeginInvokeOnMainThread(async () =>
					{
						await Navigation.PushAsync(new SerialDeviceSelectorPage(m_Model.SerialConnection, true));
					});
					return;
				}


			}
			catch
			{
			}
			finally
			{
				await Task.Delay(500);
				userTappedItem = false;
			}
		}

		/// <summary>
		/// iOS gets a different message text. Confirming either variant opens the system Bluetooth
		/// settings.
		/// </summary>
		private async void Info_Button_Clicked(object sender, EventArgs e)
		{
			var InfoMessage = EZCollector.Resources.Language.Alert_Bluetooth_Pairing;
			//On IOS paring is not possible you can only connect
			if (Device.RuntimePlatform == Device.iOS)
			{
				InfoMessage = EZCollector.Resources.Language.Alert_Bluetooth_PairingAndConnecting;
			}

			if (await DisplayAlert("", InfoMessage, EZCollector.Resources.Language.Alert_GenericOK, EZCollector.Resources.Language.Alert_GenericCancel))
			{
				DependencyService.Get<IDeviceSettings>().OpenBluetoothSettings();
			}
		}

		/// <summary>
		/// The handler is synchronous, so the flag reset runs on a thread-pool task after 500 ms
		/// instead of being awaited in finally.
		/// </summary>
		private void SerialReceiverTapGesture_Tapped(object sender, EventArgs e)
		{
			if (userTappedItem == true)
			{
				return;
			}
			userTappedItem = true;
			try
			{
				Device.BeginInvokeOnMainThread(async () =>
				{
					await Navigation.PushAsync(new SerialDeviceSelectorPage(m_Model.SerialConnection, false));
				});
			}
			catch
			{
			}
			finally
			{
				Task.Run(async () =>
				{
					await Task.Delay(500);
					userTappedItem = false;
				});
			}
		}

		/// <summary>
		/// Works the same way as the serial handler, opening the network selector on
		/// NetworkConnection with false as the second argument.
		/// </summary>
		private void NetworkConnection_Tapped(object sender, EventArgs e)
		{
			if (userTappedItem == true)
			{
				return;
			}
			userTappedItem = true;
			try
			{
				Device.BeginInvokeOnMainThread(async () =>
				{
					await Navigation.PushAsync(new NetworkDeviceSelectorPage(m_Model.NetworkConnection, false));
				});
			}
			catch
			{
			}
			finally
			{
				Task.Run(async () =>
				{
					await Task.Delay(500);
					userTappedItem = false;
				});
			}
		}

		/// <summary>
		/// The rebuild is posted to the main thread so the layout's children are changed on the UI
		/// thread, whatever thread delivered the message.
		/// </summary>
		private void ConstructBluetoothDevicesMenu()
		{
			void BuildMenu()
			{
				// Clearing first makes each load replace the list instead of appending to it.
				listBluetoothDevices.Children.Clear();


				// Each remaining connection adds two children, a 1-unit separator and then its
				// item. Two devices give line, item, line, item.
				foreach (GNSSDriverInfo item in this.m_Model.RemainingBTConnections)
				{
					var Line = new StackLayout() { HeightRequest = 1, BackgroundColor = Color.FromHex("#EEEEEE") };
					this.listBluetoothDevices.Children.Add(Line);

					var ListItem = new CustomListItem() { ImageFileName = "Bluetooth.svg", Title = item.Description };
					// Each row's driver is passed as CommandParameter, so the command receives the
					// driver of the row that was tapped.
					var BTDShowDetails = new TapGestureRecognizer() { CommandParameter = item, Command = new Command<GNSSDriverInfo>((GNSSDriverInfo btDriver) =>
															{
																if (userTappedItem == true)
																{
																	return;
																}
																userTappedItem = true;
																try
																{
																	Device.BeginInvokeOnMainThread(async () =>
																	{
																		bool isBluetoothEnabled = false;
																		// UWP checks Bluetooth availability asynchronously,
																		// and the other platforms use the synchronous check.
																		if (Device.RuntimePlatform == "UWP")
																		{
																			isBluetoothEnabled = await DependencyService.Get<IDeviceSettings>().IsBluetoothEnabledAsync();
																		}
																		else
																		{
																			isBluetoothEnabled = DependencyService.Get<IDeviceSettings>().IsBluetoothEnabled();
																		}

																		if (isBluetoothEnabled == false)
																		{

																			if (await DisplayAlert(EZCollector.Resources.Language.Alert_Bluetooth_Needed, EZCollector.Resources.Language.Alert_Bluetooth_GoToSettings, EZCollector.Resources.Language.Alert_GenericOK, EZCollector.Resources.Language.Alert_GenericCancel))
																			{
																				DependencyService.Get<IDeviceSettings>().OpenBluetoothSettings();
																			}

																		}
																		else
																		{
																			// This is a second guard against a double push,
																			// because the flag clears after 500 ms whether or
																			// not the queued push has run. A push happens only
																			// when the top page is not already a
																			// BTDeviceSelectorPage.
																			IReadOnlyList<Page> NavStack = Navigation.NavigationStack;
																			if (NavStack.Count == 0 || NavStack[NavStack.Count - 1].GetType() != typeof(BTDeviceSelectorPage))
																			{
																				await Navigation.PushAsync(new BTDeviceSelectorPage(btDriver, false));
																			}
																		}
																	});
																}
																catch
																{
																}
																finally
																{
																	// The reset timer starts when the work is queued,
																	// not when the dialog or navigation finishes.
																	Task.Run(async () =>
																	{
																		await Task.Delay(500);
																		userTappedItem = false;
																	});
																}
															}) };

					ListItem.GestureRecognizers.Add(BTDShowDetails);
					this.listBluetoothDevices.Children.Add(ListItem);
				}
			}
			Device.BeginInvokeOnMainThread(BuildMenu);
		}

		/// <summary>
		/// Choosing More Info opens a help page in the browser, with the localized language code
		/// from resources inserted into its path.
		/// </summary>
		private async void Network_Info_Button_Clicked(object sender, EventArgs e)
		{
			if (await DisplayAlert("", EZCollector.Resources.Language.Alert_GNSS_Network_Info, EZCollector.Resources.Language.Alert_MoreInfo, EZCollector.Resources.Language.Alert_GenericCancel))
			{
				await Xamarin.Essentials.Browser.OpenAsync(new Uri($"https://help.example/{EZCollector.Resources.Language.Https_LCID}/blog/field/gnss-receiver-modes/"));
			}
		}

		/// <summary>
		/// Choosing More Info opens an external help page about finding the device's serial port.
		/// </summary>
		private async void Serial_Info_Button_Clicked(object sender, EventArgs e)
		{
			if (await DisplayAlert("", EZCollector.Resources.Language.Alert_GNSS_Serial_Info, EZCollector.Resources.Language.Alert_MoreInfo, EZCollector.Resources.Language.Alert_GenericCancel))
			{
				await Xamarin.Essentials.Browser.OpenAsync(new Uri($"https://support.microsoft.com/en-us/windows/open-device-manager-a7f2db46-faaf-24f0-8b7b-9e4a6032fc8c"));
			}
		}

		/// <summary>
		/// Purely informational: it shows one OK-only alert and has no side effects.
		/// </summary>
		private async void RTK_Info_Button_Clicked(object sender, EventArgs e)
		{
			await DisplayAlert("", EZCollector.Resources.Language.Alert_GNSS_RTK_Info, EZCollector.Resources.Language.Alert_GenericOK);
		}

	}
}
