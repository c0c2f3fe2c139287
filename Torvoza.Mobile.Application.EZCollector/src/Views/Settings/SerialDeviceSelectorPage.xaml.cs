/*
 * Builds, in code, a page for setting up a serial GNSS connection: device model, COM port, baud
 * rate and a post-processing switch. The constructor fills each picker from the passed driver
 * info. When that info is missing or unmatched, it falls back to COM1, 115200 and the
 * NMEA-compatible model. The change handlers keep selectedPortByUser, selectedBaudRatebyUser and
 * m_SelectedDevice current, and Select_Clicked reads only those fields and the switch. On a
 * successful check, Select_Clicked closes any open session and stops the GNSS manager. It then
 * writes the choice into both the application settings and the passed driver object, broadcasts
 * "GNSSDriverChanged", pops the page and reopens the session.
 */
using Torvoza.Mobile.Application.EZCollector.Resources;
using Torvoza.Mobile.Application.EZCollector.Settings;
using Torvoza.Mobile.Application.EZCollector.ViewModels.Settings;
using Torvoza.Mobile.Library.Bluetooth;
using Torvoza.Mobile.Library.FileAccess;
using Torvoza.Mobile.Library.GNSSDriver;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Torvoza.Mobile.Application.EZCollector.CustomControls;
using Torvoza.Mobile.Application.EZCollector.GNSS;
using Torvoza.Mobile.Application.EZCollector.DataManagement;

namespace Torvoza.Mobile.Application.EZCollector.Views.Settings
{
    public class SerialDeviceSelectorPage : ContentPage, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Shared collect manager, used to block changes while collecting, to close and reopen the
        /// project session, and to read the project's post-processing restriction.
        /// </summary>
        readonly CollectManager Manager = CollectManager.Instance();

        readonly EZCollector.Settings.Application AppSettings;

        /// <summary>
        /// Driver object handed in by the caller; on a successful connect it is changed in place
        /// and then sent with the message, so the caller's instance carries the new port, baud
        /// rate, description and driver type.
        /// </summary>
        private readonly ViewModels.Settings.GNSSDriverInfo m_SelectedSerialDriver;

        /// <summary>
        /// Model currently shown in pickerDrivers; Select_Clicked takes its Id and base or
        /// post-process driver type from here.
        /// </summary>
        private GNSSDevice m_SelectedDevice;

        readonly CustomFormPicker pickerDrivers;
        readonly CustomFormPicker pickerComPort;
        readonly CustomFormPicker pickerBaudRate;
        readonly CustomFormSwitch switchPostProcess;
        readonly Button buttonSelect;
        readonly CustomActivityIndicator activityConnecting;

        /// <summary>
        /// Starts from the driver's stored baud rate, or 115200 when it has no serial info; updated
        /// only when the baud picker yields an int.
        /// </summary>
        private int selectedBaudRatebyUser;

        public ObservableCollection<GNSSDevice> DevicesList { get; set; } = new ObservableCollection<GNSSDevice> { };

        private List<string> ComPortsList { get; set; } = new List<string> { };

        /// <summary>
        /// Stays COM1 when the driver has no serial info or its port Id is not one of COM1 to
        /// COM30.
        /// </summary>
        private string selectedPortByUser = "COM1";

        public SerialDeviceSelectorPage(ViewModels.Settings.GNSSDriverInfo serialDriver, bool isCurrentlySelected = false)
        {
            var contentStack = new StackLayout();

            #region Drivers picker
            pickerDrivers = new CustomFormPicker()
            {
                Title = Language.Setting_GNSS_DeviceModel,
                ItemsSource = DevicesList,
                PropertyToDisplay = "Model",
            };

            pickerDrivers.SelectedIndexChanged += PickerDrivers_SelectedIndexChanged;
            contentStack.Children.Add(pickerDrivers);
            #endregion

            #region COM port picker
            // Offers COM1 through COM30 and preselects the driver's port when it matches exactly,
            // e.g. "COM4"; "COM31" would not match, so COM1 stays selected.
            for(int i=1; i <= 30; ++i)
            {
                string val = "COM" + i.ToString();
                ComPortsList.Add(val);
                if(val == serialDriver.SerialInfo?.Id)
                {
                    selectedPortByUser = val;
                }
            }

            pickerComPort = new CustomFormPicker()
            {
                Title = Language.Setting_GNSS_SerialPort,
                ItemsSource = ComPortsList,
                SelectedItem = selectedPortByUser
            };
            pickerComPort.SelectedIndexChanged += PickerComPort_SelectedIndexChanged;
            contentStack.Children.Add(pickerComPort);
            #endregion

            #region Baud rate picker
            int[] baudRate = { 4800, 7200, 9600, 14400, 19200, 38400, 57600, 115200 };

            
            // A driver with no SerialInfo gets 115200, the last entry in the list above.
            selectedBaudRatebyUser = serialDriver.SerialInfo?.BaudRate ?? 115200;
            pickerBaudRate = new CustomFormPicker()
            {
                Title = Language.Setting_GNSS_BaudRate,
                ItemsSource = baudRate,
                SelectedItem = selectedBaudRatebyUser, 
            };

            pickerBaudRate.SelectedIndexChanged += PickerBaudRate_SelectedIndexChanged;
            contentStack.Children.Add(pickerBaudRate);
            #endregion

            #region Switch post process
            switchPostProcess = new CustomFormSwitch()
            {
                Title = Language.Setting_GNSS_WithPostprocessing
            };
            switchPostProcess.Toggled += SwitchPostProcess_Toggled;
            contentStack.Children.Add(switchPostProcess);
            #endregion

            #region "dummy" element that takes up alot of space to center button and activity to the center
            contentStack.Children.Add(new StackLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand
            });
            #endregion

            #region Activity indicator
            activityConnecting = new CustomActivityIndicator()
            {
                WidthRequest = 40,
                HeightRequest = 40,
                Color = Color.FromHex("#FF3333"),
                IsRunning = false,
                HorizontalOptions = LayoutOptions.Center,
            };

            contentStack.Children.Add(activityConnecting);
            #endregion

            #region Button connect
            buttonSelect = new Button
            {
                Margin = new Thickness(0, 0, 0, 20),
                Text = Language.Setting_GNSS_Connect,
                HorizontalOptions = LayoutOptions.Center,
                WidthRequest = 200,
                HeightRequest = 50,
                TextColor = Color.White,
                BackgroundColor = Color.FromHex("#0073FF"),
                CornerRadius = 18
            };
            buttonSelect.Clicked += Select_Clicked;
            contentStack.Children.Add(buttonSelect);
            #endregion


            this.Content = contentStack;

            this.Title = serialDriver.Description;

            // The page is its own binding context, so bindings resolve against its public members
            // such as DevicesList.
            this.BindingContext = this;

            AppSettings = EZCollector.Settings.Application.Singleton();

            m_SelectedSerialDriver = serialDriver;

            // Creates one GNSSDevice per GNSSDeviceModel value and adds them ordered by Model,
            // which is the text the picker displays.
            List<GNSSDevice> devices = new List<GNSSDevice>();
            foreach (var item in Enum.GetValues(typeof(GNSSDeviceModel)))
            {
                GNSSDevice device = new GNSSDevice((GNSSDeviceModel)item);
                devices.Add(device);
            }

            foreach(GNSSDevice device in devices.OrderBy(x => x.Model))
            {
                DevicesList.Add(device);
            }

            GNSSDevice selectedItem = null;

            // Preselects the device whose Id matches the driver's model; if none matches, the
            // NMEA-compatible device is used instead.
            foreach (GNSSDevice device in DevicesList)
            {
                if (device.Id == serialDriver.DeviceModel)
                {
                    selectedItem = device;
                    break;
                }
            }

            if (selectedItem != null)
            {
                pickerDrivers.SelectedItem = selectedItem;
            }
            else
            {
                pickerDrivers.SelectedItem = DevicesList.FirstOrDefault(x => x.Id == GNSSDeviceModel.NMEACompatible);
            }

            // Reads the selection back from the picker so m_SelectedDevice matches what is shown
            // even if the picker's event did not fire.
            m_SelectedDevice = (GNSSDevice)pickerDrivers.SelectedItem;

            // Applied after the model is chosen, so the switch starts from the driver's stored
            // post-processing flag.
            switchPostProcess.IsOn = serialDriver.HasPostProcessing;

        }

        private void SwitchPostProcess_Toggled(object sender, EventArgs e)
        {
            
        }

        /// <summary>
        /// Keeps the post-processing switch consistent with the chosen model: hidden and off when
        /// the model lacks post-processing, and forced on and locked when the project restriction
        /// is ExternalWithPP.
        /// </summary>
        private void PickerDrivers_SelectedIndexChanged(object sender, EventArgs e)
        {
            var item = (CustomFormPicker)sender;

            m_SelectedDevice = (GNSSDevice)item.SelectedItem;

            // When the model supports post-processing, the project check below needs
            // Manager.MySelectedProject to be set.
            switchPostProcess.IsVisible = m_SelectedDevice.HasPostProcessing;

            // Make sure to remove the switch postprocess value if needed
            if (!switchPostProcess.IsVisible)
            {
                switchPostProcess.IsOn = false;
            }

            if (switchPostProcess.IsVisible)
            {
                // Make sure post processing is active if this project requires it
                if (Manager.MySelectedProject.ProjectParameters.GNSSSourceRestriction == Common.Project.GNSSSourceRestrictionDefinition.ExternalWithPP)
                {
                    switchPostProcess.IsOn = true;
                    switchPostProcess.IsEnabled = false;
                }
                else
                {
                    switchPostProcess.IsEnabled = true;
                }
            }
        }

        private void PickerComPort_SelectedIndexChanged(object sender, EventArgs e)
        {
            var item = (CustomFormPicker)sender;
            selectedPortByUser = (string)item.SelectedItem;
        }

        /// <summary>
        /// Non-int selections leave the previous baud rate in place.
        /// </summary>
        private void PickerBaudRate_SelectedIndexChanged(object sender, EventArgs e)
        {
            var item = ((CustomFormPicker)sender).SelectedItem;
            int value;
            if(item is int) 
            { 
                value = (int)item; 
                selectedBaudRatebyUser = value;
            }
        }

        /// <summary>
        /// Tests the chosen port and, if it answers, applies the whole selection; the steps after
        /// the test depend on their order.
        /// </summary>
        private void Select_Clicked(object sender, EventArgs e)
        {

            // Prevent changes of the GNSS settings when we are collecting features
            if (Manager.IsInCollectMode)
            {
                // The alert is queued on the main thread and the handler returns at once without
                // waiting for it.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await DisplayAlert(
                        Language.Alert_UnsavedChanges_Title,
                        Language.Alert_GNSSDevice_IsCollecting,
                        Language.Alert_GenericOK);
                });

                return;
            }

            try
            {

                Device.BeginInvokeOnMainThread(() =>
                {
                    activityConnecting.IsRunning = true;
                });

                var serialPortHelper = new SerialAccessHelper();

                var info = new SerialDeviceInfo()
                {
                    Id = selectedPortByUser,
                    BaudRate = selectedBaudRatebyUser
                };


                // The using block disposes the probe device whether the test passes or fails.
                using (var device = serialPortHelper.GetDevice(info))
                {
                    // If the chosen port is already the configured serial port, the short-circuit
                    // skips Connect and treats the port as usable; Disconnect below still runs in
                    // both cases.
                    if ((selectedPortByUser == AppSettings.GNSS.SerialPortId && AppSettings.GNSS.ConnectionType == GNSSDriverConnectionType.ceSerial) || device.Connect())
                    {

                        device.Disconnect();

                        // Remembered so the session can be reopened with the new driver after the
                        // settings change.
                        var wasSessionOpen = Manager.MySelectedProject.SessionIsOpen;

                        // Make sure to close session to detach it from GNSS.
                        // The session will get updated later to get the proper GNSS driver that will be selected 
                        if (wasSessionOpen)
                        {
                            Manager.MySelectedProject.CloseSession();
                        }

                        var gnssManager = GNSSManager.Singleton();
                        // Stops the GNSS manager before the connection settings are overwritten.
                        gnssManager.Stop();

                        AppSettings.GNSS.ConnectionType = GNSSDriverConnectionType.ceSerial;


                        if (m_SelectedSerialDriver.SerialInfo == null)
                        {
                            m_SelectedSerialDriver.SerialInfo = new SerialDeviceInfo();
                        }

                        // Chained assignments write the same port and baud rate to both the driver
                        // object and the application settings.
                        AppSettings.GNSS.SerialPortId = m_SelectedSerialDriver.SerialInfo.Id = selectedPortByUser;
                        AppSettings.GNSS.SerialPortBaudRate = m_SelectedSerialDriver.SerialInfo.BaudRate = selectedBaudRatebyUser;

                        // The post-process driver is chosen only when the switch is visible and on
                        // and the model supports it; otherwise the base driver is used.
                        if (switchPostProcess.IsVisible && switchPostProcess.IsOn && m_SelectedDevice.HasPostProcessing)
                        {
                            AppSettings.GNSS.DriverType = m_SelectedDevice.PostProcessDriverType;
                        }
                        else
                        {
                            AppSettings.GNSS.DriverType = m_SelectedDevice.BaseDriverType;
                        }

                        AppSettings.GNSS.DeviceModel = m_SelectedDevice.Id;


                        // The driver's description becomes its port Id, e.g. "COM3".
                        m_SelectedSerialDriver.Description = m_SelectedSerialDriver.SerialInfo.Id;
                        m_SelectedSerialDriver.ReceiverType = AppSettings.GNSS.DriverType;
                        m_SelectedSerialDriver.DeviceModel = AppSettings.GNSS.DeviceModel;

                        // Subscribers get this page as the sender and the updated driver object as
                        // the argument.
                        MessagingCenter.Send(this, "GNSSDriverChanged", m_SelectedSerialDriver);

                        // The pop is only queued, so the session reopen below runs without waiting
                        // for navigation to finish.
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            await Navigation.PopAsync();
                        });

                        // Reopen session to update the GNSS driver information with the new one
                        if (wasSessionOpen)
                        {
                            Manager.MySelectedProject.UpdateSessionList(SessionUpdateModeEnum.CreateNewIfNeededAndNoLock);
                        }
                    }
                    else
                    {                        
                        // Shown when the connection test fails; the settings stay as they were.
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            await DisplayAlert("", Language.Alert_GNSS_Serial_NoConnection, Language.Alert_GenericOK);
                        });
                    }
                }
            }
            catch
            {
                // Any exception ends the handler without an alert; the finally block still stops
                // the indicator.
                return;
            }
            finally
            {
                // Runs on every exit after the try block starts, including success, failure and
                // exceptions.
                Device.BeginInvokeOnMainThread(() =>
                {
                    activityConnecting.IsRunning = false;
                });
            }
        }
    }
}
