/*
 * Lets the user choose a GNSS device model and a TCP server name and port, tests that address, and
 * on success writes the choice into the application settings and into the driver info object the
 * caller passed in. The constructor builds the form, fills the picker from every GNSSDeviceModel
 * value, preselects the caller's model and loads the stored network settings before attaching
 * handlers. The picker handler keeps m_SelectedDevice and the post-processing switch in step.
 * Select_Clicked runs the connection test on a background task, sends every UI change back to the
 * main thread, then broadcasts "GNSSDriverChanged" and pops the page.
 */
using Torvoza.Mobile.Application.EZCollector.CustomControls;
using Torvoza.Mobile.Application.EZCollector.DataManagement;
using Torvoza.Mobile.Application.EZCollector.GNSS;
using Torvoza.Mobile.Application.EZCollector.ViewModels.Settings;
using Torvoza.Mobile.Library.GNSSDriver;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.CommunityToolkit.Markup;
using Xamarin.Forms;

namespace Torvoza.Mobile.Application.EZCollector.Views.Settings
{
    /// <summary>
    /// Page used to specify the device model and TCP/IP settings.
    /// </summary>
    public class NetworkDeviceSelectorPage : ContentPage
    {
        #region Properties

        /// <summary>
        /// Filled once in the constructor and shown by the picker through its ItemsSource binding,
        /// which resolves against this page.
        /// </summary>
        public ObservableCollection<GNSSDevice> DevicesList { get; set; } = new ObservableCollection<GNSSDevice>();

        #endregion

        #region Variables

        private CustomFormPicker pickerDrivers;
        private readonly EZCollector.Settings.Application AppSettings;
        private readonly CollectManager Manager;
        /// <summary>
        /// Owned by the caller and changed in place after a successful connection, then sent in the
        /// "GNSSDriverChanged" message, so the caller sees the new values on the same object.
        /// </summary>
        private readonly GNSSDriverInfo m_SelectedNetworkDriver;
        /// <summary>
        /// Kept equal to the picker's selection by the constructor and
        /// PickerDrivers_SelectedIndexChanged; read on the background task when the settings are
        /// saved.
        /// </summary>
        private GNSSDevice m_SelectedDevice;
        /// <summary>
        /// Set at the start of Select_Clicked and cleared half a second later, so taps in between
        /// are ignored.
        /// </summary>
        private bool m_UserTappedSelect;
        /// <summary>
        /// Port stored in settings when the page opened; TextPort_TextChanged compares against it
        /// to choose UNCHANGED or CHANGED.
        /// </summary>
        private readonly int m_InitialPortValue;
        private readonly CustomFormSwitch switchPostProcess;
        private readonly CustomFormTextEntry textServerName;
        private readonly CustomFormNumericEntry textPort;
        private readonly CustomActivityIndicator actLoading;
        private readonly Button buttonSelect;
        #endregion

        public NetworkDeviceSelectorPage(GNSSDriverInfo networkDriver, bool isCurrentlySelected = false)
        {            
            AppSettings = EZCollector.Settings.Application.Singleton();
            Manager = CollectManager.Instance();

            // Assign puts each control into its field while the tree is built, so the rest of the
            // constructor and the handlers can use them.
            Content = new StackLayout
            {
                Children =
                {
                    new CustomFormPicker
                    {                        
                        Title = EZCollector.Resources.Language.Setting_GNSS_DeviceModel,
                        PropertyToDisplay = "Model"
                    }.Bind(CustomFormPicker.ItemsSourceProperty, "DevicesList")
                     .Assign(out pickerDrivers),
                    new CustomFormSwitch
                    {
                        Title = EZCollector.Resources.Language.Setting_GNSS_WithPostprocessing,
                    }.Assign(out switchPostProcess),
                    new CustomFormTextEntry
                    {
                        Title = EZCollector.Resources.Language.Setting_GNSS_ServerName,
                        Placeholder = "xxx.xxx.xxx.xxx"
                    }.Assign(out textServerName),
                    new CustomFormNumericEntry
                    {
                        Title = EZCollector.Resources.Language.Settings_GNSS_Port,
                        NbDecimals = 0
                    }.Assign(out textPort),
                     new StackLayout
                     {
                        VerticalOptions =  LayoutOptions.FillAndExpand,
                        Children =
                        {
                            new AutoSizeLabel
                            {
                                // This warning label is visible only when the runtime platform is
                                // UWP.
                                Margin = 12,
                                Text = EZCollector.Resources.Language.Setting_GNSS_Network_Warning_UWP,
                                TextColor = Color.FromHex("#FF3333"),
                                PhoneFontSize=14,
                                IsVisible = Device.RuntimePlatform == "UWP"
                            },
                            new CustomActivityIndicator
                            {
                                Margin=new Thickness(0,0,0,20),
                                HeightRequest = 40,
                                HorizontalOptions=LayoutOptions.Center,
                                Color=Color.FromHex("#0073FF"),
                                IsRunning=false,
                            }.Assign(out actLoading),
                            new Button
                            {
                                Margin=new Thickness(0,0,0,20),
                                Text = EZCollector.Resources.Language.Setting_GNSS_Connect,
                                WidthRequest=200,
                                HorizontalOptions=LayoutOptions.Center,
                                HeightRequest = 50,
                                TextColor=Color.White,
                                CornerRadius=18,
                                BackgroundColor=Color.FromHex("#0073FF")
                            }.Assign(out buttonSelect)
                        }
                     }
                }
            };

            // Makes the picker's "DevicesList" binding resolve to the DevicesList property of this
            // page.
            BindingContext = this;
            m_SelectedNetworkDriver = networkDriver;

            Title = EZCollector.Resources.Language.Setting_GNSS_Network_TCPIP;

            // Build the list of GNSSDevices from GNSSDeviceModel enumeration.
            var devicesList = new List<GNSSDevice>();

            // One GNSSDevice is created for each value of the enumeration, so every model appears
            // in the picker.
            foreach (GNSSDeviceModel deviceModel in Enum.GetValues(typeof(GNSSDeviceModel)))
            {
                var device = new GNSSDevice(deviceModel);
                devicesList.Add(device);
            }

            // Items are added in Model order, so the picker lists them sorted rather than in
            // enumeration order.
            foreach (var device in devicesList.OrderBy(x => x.Model))
            {
                DevicesList.Add(device);
            }

            // Set the selected device.
            GNSSDevice selectedItem = null;
            // Picks the first device whose Id equals the model stored in the driver info passed
            // in.
            foreach (var device in DevicesList)
            {
                if (device.Id == m_SelectedNetworkDriver.DeviceModel)
                {
                    selectedItem = device;
                    break;
                }
            }

            // When the stored model has no match, the NMEACompatible device is selected instead.
            if (selectedItem != null)
                pickerDrivers.SelectedItem = selectedItem;
            else
                pickerDrivers.SelectedItem = DevicesList.FirstOrDefault(x => x.Id == GNSSDeviceModel.NMEACompatible);

            m_SelectedDevice = (GNSSDevice)pickerDrivers.SelectedItem;
            switchPostProcess.IsVisible = m_SelectedDevice.HasPostProcessing;
            // The switch starts from the stored driver type, then is forced off when the selected
            // model has no post-processing, so a hidden switch is never left on.
            switchPostProcess.IsOn = (int)AppSettings.GNSS.DriverType >= 100;
            if (!switchPostProcess.IsVisible)
                switchPostProcess.IsOn = false;

            textServerName.Text = AppSettings.GNSS.NetworkIP;

            // The stored port is both the baseline for the change status and the initial text of
            // the port entry.
            m_InitialPortValue = AppSettings.GNSS.NetworkPort;
            textPort.Text = AppSettings.GNSS.NetworkPort.ToString();
            AppSettings.GNSS.NetworkPort = AppSettings.GNSS.NetworkPort;
            // The warning text shows the same 0 to 65535 range that TextPort_TextChanged enforces.
            textPort.WarningMessage = String.Format(EZCollector.Resources.Language.Collecting_Warning_NumAttributeValidityRange, 0, 65535);

            // Handlers are attached only after the initial text and selection are set, so those
            // assignments do not run them.
            textPort.TextChanged += TextPort_TextChanged;
            pickerDrivers.SelectedIndexChanged += PickerDrivers_SelectedIndexChanged;
            buttonSelect.Clicked += Select_Clicked;
        }

        /// <summary>
        /// Sets the entry status from the text: with an initial port of 5017, "5017" gives
        /// UNCHANGED, "8080" gives CHANGED, and "70000", "-1" or "" give INVALID_AND_CHANGED.
        /// </summary>
        private void TextPort_TextChanged(object sender, EventArgs e)
        {
            var customPort = (CustomFormNumericEntry)sender;
            var success = int.TryParse(customPort.Text, out int n);

            if (success && n >= 0 && n <= 65535)
            {
                if (n == m_InitialPortValue)
                    customPort.Status = CustomFormEntryAbstract.EntryStatusEnum.UNCHANGED;
                else
                    customPort.Status = CustomFormEntryAbstract.EntryStatusEnum.CHANGED;
            }
            else
                customPort.Status = CustomFormEntryAbstract.EntryStatusEnum.INVALID_AND_CHANGED;
        }

        /// <summary>
        /// Keeps m_SelectedDevice in step with the picker and hides the post-processing switch,
        /// turning it off, for models without post-processing.
        /// </summary>
        private void PickerDrivers_SelectedIndexChanged(object sender, EventArgs e)
        {
            var pickerDrivers = (CustomFormPicker)sender;
            m_SelectedDevice = (GNSSDevice)pickerDrivers.SelectedItem;
            switchPostProcess.IsVisible = m_SelectedDevice.HasPostProcessing;

            if (!switchPostProcess.IsVisible)
                switchPostProcess.IsOn = false;
        }

        /// <summary>
        /// Checks the form, then tests the address on a background task; settings change only if
        /// the TCP connection succeeds within one second.
        /// </summary>
        private void Select_Clicked(object sender, EventArgs e)
        {
            // Avoid multiple clicks on the button.
            if (m_UserTappedSelect)
                return;
            m_UserTappedSelect = true;

            try
            {
                // The device cannot be changed while collecting, so an alert is shown and nothing
                // is saved.
                if (Manager.IsInCollectMode)
                {
                    // Show an alert because the device can't be selected while a session is currently in use.
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await DisplayAlert(EZCollector.Resources.Language.Alert_UnsavedChanges_Title, EZCollector.Resources.Language.Alert_GNSSDevice_IsCollecting, EZCollector.Resources.Language.Alert_GenericOK);
                    });                    
                    return;
                }

                int newPort = 0;
                var newServerName = textServerName.Text;
                // Selection needs a port that parses, an entry not marked INVALID_AND_CHANGED and
                // a server name other than the empty string.
                bool canSelectDevice = int.TryParse(textPort.Text, out newPort) && textPort.Status != CustomFormEntryAbstract.EntryStatusEnum.INVALID_AND_CHANGED && newServerName != string.Empty;

                if (!canSelectDevice)
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await DisplayAlert("", EZCollector.Resources.Language.Alert_GNSS_WiFiConnectionIssue, EZCollector.Resources.Language.Alert_GenericOK);
                    });
                    return;
                }

                // Try to connect to the device.
                Task.Run(() => 
                {
                    // This body runs on a thread pool thread, so the indicator and button are
                    // changed through the main thread.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        actLoading.IsRunning = true;
                        buttonSelect.IsVisible = false;
                    });

                    // The client only checks that the address accepts a connection; it is closed
                    // in the finally below whatever the outcome.
                    var client = new System.Net.Sockets.TcpClient();
                    bool connected = false;

                    try
                    {
                        try
                        {
                            // Wait(1000) returns false if the connection is not made within one
                            // second; an exception from the attempt, such as a refused connection,
                            // is caught and also counts as failure.
                            connected = client.ConnectAsync(newServerName, newPort).Wait(1000);
                        }
                        catch
                        {
                            connected = false;
                        }

                        // If the first attempt failed, try one more trip to set the port (Gianttech receivers only;
                        // GNSSDeviceModel has no Gianttech model, so this never runs).
                        if (!connected && false)
                        {
                            using (var http = new System.Net.Http.HttpClient())
                            {
                                // Set the port.
                                var parameters = "siss, IPS1," + newPort.ToString() + ", TCP2Way";
                                var requestUri = "http://" + newServerName + "/ascii?c=" + System.Web.HttpUtility.UrlEncode(parameters);
                                http.GetAsync(requestUri).Wait(1000);
                            }

                            // Now retry to connect.
                            connected = client.ConnectAsync(newServerName, newPort).Wait(1000);
                        }

                        // On success the current session is closed and the GNSS driver stopped
                        // before the settings change, and the session list is refreshed
                        // afterwards.
                        if (connected)
                        {
                            // Stored first because the session is closed below and must be known
                            // later to decide whether to update the session list.
                            var sessionIsOpen = Manager.MySelectedProject.SessionIsOpen;

                            if (sessionIsOpen)
                                Manager.MySelectedProject.CloseSession();

                            // Shutdown GNSS Driver
                            GNSSManager.Singleton().Stop();

                            // Change Settings!
                            AppSettings.GNSS.ConnectionType = GNSSDriverConnectionType.ceNetwork;
                            // The saved values are read again from the form controls rather than
                            // from the values checked earlier.
                            AppSettings.GNSS.NetworkIP = textServerName.Text;
                            AppSettings.GNSS.NetworkPort = int.Parse(textPort.Text);

                            // The post-processing driver is used only when the switch is visible,
                            // on, and the device supports post-processing; otherwise the base
                            // driver is used.
                            if (switchPostProcess.IsVisible && switchPostProcess.IsOn && m_SelectedDevice.HasPostProcessing)
                                AppSettings.GNSS.DriverType = m_SelectedDevice.PostProcessDriverType;
                            else
                                AppSettings.GNSS.DriverType = m_SelectedDevice.BaseDriverType;

                            AppSettings.GNSS.DeviceModel = m_SelectedDevice.Id;

                            // Copies the saved settings into the caller's driver info, with a
                            // "server:port" description, before it is broadcast.
                            m_SelectedNetworkDriver.ReceiverType = AppSettings.GNSS.DriverType;
                            m_SelectedNetworkDriver.NetworkInfo.ServerName = AppSettings.GNSS.NetworkIP;
                            m_SelectedNetworkDriver.NetworkInfo.Port = AppSettings.GNSS.NetworkPort;
                            m_SelectedNetworkDriver.Description = AppSettings.GNSS.NetworkIP + ":" + AppSettings.GNSS.NetworkPort.ToString();
                            m_SelectedNetworkDriver.DeviceModel = AppSettings.GNSS.DeviceModel;                            

                            // Send a message because the settings were changed.
                            MessagingCenter.Send(this, "GNSSDriverChanged", m_SelectedNetworkDriver);

                            // PopAsync is queued on the main thread, so this task goes on to
                            // update the session list without waiting for the page to close.
                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                await Navigation.PopAsync();
                            });

                            // The session list is updated only when a session was open before the
                            // switch.
                            if (sessionIsOpen)
                                Manager.MySelectedProject.UpdateSessionList(SessionUpdateModeEnum.CreateNewIfNeededAndNoLock);

                            // Returning here skips the failure alert and the indicator reset,
                            // because the page is being closed.
                            return;
                        }
                    }
                    catch (Exception)
                    {
                        // Any exception while saving also ends as a failure and shows the
                        // connection alert below.
                        connected = false;
                    }
                    finally
                    {
                        // Runs on every path, including the return after a successful save.
                        client.Close();
                    }

                    if (!connected)
                    {
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            await DisplayAlert("", EZCollector.Resources.Language.Alert_GNSS_WiFiConnectionIssue, EZCollector.Resources.Language.Alert_GenericOK);
                        });
                    }

                    // Hides the indicator and shows the button again so the user can retry.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        actLoading.IsRunning = false;
                        buttonSelect.IsVisible = true;
                    });
                });
            }
            catch { }
            finally
            {
                // The flag clears 500 ms after the handler returns, which happens once the
                // background task has been started, not when the connection test ends.
                Task.Run(async () => 
                {
                    await Task.Delay(500);
                    m_UserTappedSelect = false;
                });
            }
        }
    }
}
