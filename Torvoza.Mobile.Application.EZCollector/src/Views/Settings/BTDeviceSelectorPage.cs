/*
 * Builds a page that lists GNSS device models and lets the user connect a Bluetooth receiver as
 * one of them, with or without post-processing. The constructor fills the picker, preselects a
 * model by matching keywords against the Bluetooth driver's description, and restores the
 * post-processing switch. The picker handler keeps m_SelectedDevice and the switch state in step
 * with the chosen model and the project's GNSS source restriction. The Connect button stops GNSS,
 * writes the Bluetooth name, connect string, driver type and model into the application settings,
 * broadcasts "GNSSDriverChanged" and returns to the previous page.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Torvoza.Mobile.Application.EZCollector.CustomControls;
using Torvoza.Mobile.Application.EZCollector.DataManagement;
using Torvoza.Mobile.Application.EZCollector.GNSS;
using Torvoza.Mobile.Application.EZCollector.Resources;
using Torvoza.Mobile.Application.EZCollector.Settings;
using Torvoza.Mobile.Application.EZCollector.ViewModels.Settings;
using Torvoza.Mobile.Library.GNSSDriver;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Torvoza.Mobile.Application.EZCollector.Views.Settings
{
    public class BTDeviceSelectorPage : ContentPage, INotifyPropertyChanged
    {
        readonly EZCollector.Settings.Application AppSettings = null;
        readonly GNSSDriverInfo m_SelectedBTDriver;
        private GNSSDevice m_SelectedDevice;

        readonly CustomFormPicker pickerDrivers;

        readonly CustomFormSwitch switchPostProcess;

        /// <summary>
        /// Source of the picker, shown by its Model property; the constructor fills it once, sorted
        /// by Model.
        /// </summary>
        public ObservableCollection<GNSSDevice> DevicesList { get; set; } = new ObservableCollection<GNSSDevice>();
        readonly CollectManager Manager = CollectManager.Instance();

        readonly Button buttonSelect;
        readonly CustomFormEntryReadOnly warningLabel;

        public BTDeviceSelectorPage(GNSSDriverInfo BTDriver, bool isCurrentlySelected = false)
        {
            Content = new StackLayout
            {
                Children = {
                     (pickerDrivers = new CustomFormPicker { Title = Language.Setting_GNSS_DeviceModel, ItemsSource = DevicesList, PropertyToDisplay = "Model"}),

                     (switchPostProcess = new CustomFormSwitch{ Title=Language.Setting_GNSS_WithPostprocessing}),
                     (warningLabel = new CustomFormEntryReadOnly{Title=Language.Setting_Warning, ContentLabel={ HeightRequest=-1}, IsVisible=false, Text=Language.Setting_GNSS_PPManualConfiguration}),
                        new StackLayout{ VerticalOptions=LayoutOptions.FillAndExpand},
                        (buttonSelect = new Button { Margin=new Thickness(0,0,0,20) ,Text = Language.Setting_GNSS_Connect, HorizontalOptions = LayoutOptions.Center, WidthRequest = 200, HeightRequest = 50, TextColor = Color.White, BackgroundColor = Color.FromHex("#0073FF"), CornerRadius = 18 })
                    }
            };
            // These handlers are attached before SelectedItem is assigned below. If the picker
            // raises SelectedIndexChanged for that assignment, the switch is already set up before
            // the isCurrentlySelected block reads it.
            pickerDrivers.SelectedIndexChanged += PickerDrivers_SelectedIndexChanged;
            switchPostProcess.Toggled += SwitchPostProcess_Toggled;
            buttonSelect.Clicked += Select_Clicked;
            Title = BTDriver.Description;
            BindingContext = this;

            AppSettings = EZCollector.Settings.Application.Singleton();
            m_SelectedBTDriver = BTDriver;

            List<GNSSDevice> temp = new List<GNSSDevice>();
            foreach (GNSSDeviceModel device in Enum.GetValues(typeof(GNSSDeviceModel)))
            {
                GNSSDevice deviceItem = new GNSSDevice(device);

                // On iOS only models flagged IsAvailableInIOS are listed; on other platforms every
                // model is listed.
                if ((Device.RuntimePlatform == Device.iOS && deviceItem.IsAvailableInIOS) || Device.RuntimePlatform != Device.iOS)
                {
                    temp.Add(deviceItem);
                }
            }

            foreach (GNSSDevice d in temp.OrderBy(x => x.Model))
            {
                DevicesList.Add(d);
            }

            GNSSDevice selectedDevice = null;


            // Only the description is lower-cased, and keywords are compared as they are, so only
            // lower-case keywords can match. The first device in Model order with a matching
            // keyword wins.
            string selectedBTDescriptor = m_SelectedBTDriver.Description.ToLowerInvariant();
            foreach (GNSSDevice device in DevicesList)
            {
                if (device.KeywordsForDescription.Any(x => selectedBTDescriptor.Contains(x)))
                {
                    selectedDevice = device;
                    break;
                }
            }
            if (selectedDevice != null)
            {
                pickerDrivers.SelectedItem = selectedDevice;
            }
            else
            {
                // Fallback when no keyword matches; this is null if the NMEACompatible model was
                // filtered out on iOS.
                pickerDrivers.SelectedItem = DevicesList.FirstOrDefault(x => x.Id == GNSSDeviceModel.NMEACompatible);
            }


            m_SelectedDevice = pickerDrivers.SelectedItem as GNSSDevice;

            // The stored choice is restored only for the driver already in use. A Bluetooth
            // connection whose stored driver type is 100 or more turns the switch on; a stored
            // value of 99 leaves it off.
            if (isCurrentlySelected == true && switchPostProcess.IsEnabled)
            {
                switchPostProcess.IsOn = BTDriver.ConnectionType == GNSSDriverConnectionType.ceBluetooth &&
                    (int)AppSettings.GNSS.DriverType >= 100;

                // An ExternalWithPP project restriction locks the switch in its on position.
                if (switchPostProcess.IsOn && Manager.MySelectedProject.ProjectParameters.GNSSSourceRestriction == Common.Project.GNSSSourceRestrictionDefinition.ExternalWithPP)
                {
                    switchPostProcess.IsEnabled = false;
                }
            }

            warningLabel.IsVisible = switchPostProcess.IsVisible && switchPostProcess.IsOn && CheckIfDeviceNeedsManualPPConfiguration();

        }

        bool CheckIfDeviceNeedsManualPPConfiguration()
        {
            // Emlid (on iOS) and Trimble R1 need it, but GNSSDeviceModel has neither, so no model of the list does
            return false;
        }

        void SwitchPostProcess_Toggled(object sender, EventArgs e)
        {
            warningLabel.IsVisible = switchPostProcess.IsVisible && switchPostProcess.IsOn && CheckIfDeviceNeedsManualPPConfiguration();
        }

        void PickerDrivers_SelectedIndexChanged(object sender, EventArgs e)
        {
            CustomFormPicker picker = sender as CustomFormPicker;
            m_SelectedDevice = picker.SelectedItem as GNSSDevice;

            // Models without post-processing hide the switch and force it off, so Select_Clicked
            // falls back to BaseDriverType.
            switchPostProcess.IsVisible = m_SelectedDevice.HasPostProcessing;
            if (!switchPostProcess.IsVisible)
            {
                switchPostProcess.IsOn = false;
            }

            if (switchPostProcess.IsVisible)
            {
                // ExternalWithPP forces post-processing on and locks the switch; any other
                // restriction lets the user toggle it.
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
            warningLabel.IsVisible = switchPostProcess.IsVisible && switchPostProcess.IsOn && CheckIfDeviceNeedsManualPPConfiguration();
        }

        void Select_Clicked(object sender, EventArgs e)
        {
            // While collecting, only an alert is shown and no setting changes.
            if (Manager.IsInCollectMode)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await DisplayAlert(Language.Alert_UnsavedChanges_Title, Language.Alert_GNSSDevice_IsCollecting, Language.Alert_GenericOK);
                });
                return;
            }

            // An open session is closed before GNSS stops, and remembered so a session can be
            // restored at the end.
            bool wasSessionOpen = Manager.MySelectedProject.SessionIsOpen;
            if (wasSessionOpen)
            {
                Manager.MySelectedProject.CloseSession();    //if device is stopped in the middle of a session

            }
            EZCollector.GNSS.GNSSManager.Singleton().Stop();
            AppSettings.GNSS.ConnectionType = GNSSDriverConnectionType.ceBluetooth;
            AppSettings.GNSS.BluetoothDeviceName = m_SelectedBTDriver.BTInfo.Name;
            AppSettings.GNSS.BluetoothConnectString = m_SelectedBTDriver.BTInfo.ConnectID;

            // PostProcessDriverType is used only when the switch is visible, on, and the model
            // supports it; otherwise BaseDriverType is used.
            if (switchPostProcess.IsVisible && switchPostProcess.IsOn && m_SelectedDevice.HasPostProcessing)
            {
                AppSettings.GNSS.DriverType = m_SelectedDevice.PostProcessDriverType;
            }
            else
            {
                AppSettings.GNSS.DriverType = m_SelectedDevice.BaseDriverType;
            }
            AppSettings.GNSS.DeviceModel = m_SelectedDevice.Id;


            // The driver info takes the final type before the broadcast, so "GNSSDriverChanged"
            // receivers get it along with the Bluetooth details saved above.
            m_SelectedBTDriver.ReceiverType = AppSettings.GNSS.DriverType;


            MessagingCenter.Send(this, "GNSSDriverChanged", m_SelectedBTDriver);

            // The pop is queued on the main thread, so the session restore below runs without
            // waiting for navigation.
            Device.BeginInvokeOnMainThread(async () =>
            {
                await Navigation.PopAsync();
            });

            if (wasSessionOpen)
            {
                Manager.MySelectedProject.UpdateSessionList(SessionUpdateModeEnum.CreateNewIfNeededAndNoLock); //set back to the last session
            }

        }
    }
}
