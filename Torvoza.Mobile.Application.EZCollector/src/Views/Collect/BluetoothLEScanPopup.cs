/*
 * Shows a popup that scans over Bluetooth LE for Eddystone beacons and lists each one found,
 * matching beacons whose custom ID is a valid session item ID against the selected project's tag
 * collection. The constructor builds the layout and subscribes to adapter discovery and Bluetooth
 * state events. A background task then asks for the Android 12+ Bluetooth permission before
 * starting the first scan. ScanForDevices clears the list, runs a filtered scan of up to 20
 * seconds and sets the status row from the outcome, while Adapter_DeviceDiscovered appends one
 * list item per discovery event. Tapping a matched beacon dismisses the popup with its feature,
 * Cancel dismisses with null, and dismissal stops scanning and removes the plugin event handlers.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.CommunityToolkit.Markup;
using static Xamarin.CommunityToolkit.Markup.GridRowsColumns;
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Essentials;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Torvoza.Mobile.Application.EZCollector.CustomControls;
using Torvoza.Mobile.Application.EZCollector.DataManagement;
using Torvoza.Mobile.Application.EZCollector.Utilities;
using Torvoza.Common;
using Torvoza.Common.SVG;
using Torvoza.Mobile.Application.EZCollector.Interfaces;
using Torvoza.Mobile.Application.EZCollector.Resources;

namespace Torvoza.Mobile.Application.EZCollector.Views.Collect
{
    
    /// <summary>
    /// Popup whose dismissal result is the tapped beacon's matching tag item, or null when Cancel
    /// is pressed.
    /// </summary>
    class BluetoothLEScanPopup : Popup
    {
        /// <summary>
        /// Controls captured from the layout by Assign in the constructor so the scan and event
        /// handlers can reach them later; ScanForDevices and Ble_StateChanged change them through
        /// main-thread callbacks.
        /// </summary>
        readonly StackLayout stackBeacons;
        readonly RoundButton rescanButton;
        readonly ActivityIndicator scanningIndicator;
        readonly AutoSizeLabel scanLabel;
        readonly Image failureImg;

        readonly CollectManager collectManager = CollectManager.Instance();
        readonly double titleIconSize = DeviceInfo.Idiom == DeviceIdiom.Phone ? 20 : 40;

        /// <summary>
        /// Shared plugin instances, so handlers attached to them outlive the popup unless
        /// BluetoothLEScanPopup_Dismissed removes them.
        /// </summary>
        IBluetoothLE ble = CrossBluetoothLE.Current;
        IAdapter bleAdapter = CrossBluetoothLE.Current.Adapter;

        internal BluetoothLEScanPopup()
        {
            // Phone width is 300 and other idioms 400; the height is fixed at 300 for both.
            double w = DeviceInfo.Idiom == DeviceIdiom.Phone ? 300 : 400;
            Size = new Size(w, 300);
            Color = Color.Transparent;

            Content = new Frame
            {
                CornerRadius = 10,
                Padding = 10,
                BackgroundColor = Color.White,
                Content = new Grid
                {
                    RowDefinitions = Rows.Define(
                                        40,//title
                                        Star,//devices
                                        40,//result blurb
                                        50//cancel button
                                        ),
                    Children = {
                        new AutoSizeLabel{
                            Text = Language.Collect_BleBeacon_AvailableDevices,
                            PhoneFontSize = 16,
                            FontAttributes = FontAttributes.Bold,
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            VerticalTextAlignment = TextAlignment.Center
                        }.Row(0),
                        new ScrollView
                        {
                            VerticalOptions = LayoutOptions.FillAndExpand,
                            Content = new StackLayout().Assign(out stackBeacons)
                        }.Row(1),
                        new Grid
                        {
                            ColumnDefinitions = Columns.Define(
                                                    20,//warning icon
                                                    Star,//label
                                                    40//button
                                                    ),
                            Children = {
                                new Image
                                {
                                    // The warning icon starts hidden and is shown next to the
                                    // status text only for the off/unavailable and no-devices
                                    // messages.
                                    HeightRequest = 20,
                                    WidthRequest = 20,
                                    Source = ImageSource.FromFile("icon_Warning.png"),
                                    IsVisible = false
                                }.Column(0).Assign(out failureImg),
                                new AutoSizeLabel
                                {
                                    Text = "",
                                    PhoneFontSize = 14,
                                    LineBreakMode = LineBreakMode.TailTruncation,
                                    VerticalTextAlignment = TextAlignment.Center
                                }.Column( 1).Assign(out scanLabel),
                                new RoundButton
                                {
                                    HorizontalOptions = LayoutOptions.Center,
                                    HeightRequest = 40,
                                    WidthRequest = 40,
                                    Source = ImageSource.FromFile("button_Collect_RescanBLE.png"),
                                    IsVisible = true
                                }.Column(2)
                                .Assign(out rescanButton)
                                .Invoke(x=>x.Clicked += async (s,e) => await ScanForDevices()),
                                new ActivityIndicator
                                {
                                    HorizontalOptions = LayoutOptions.Center,
                                    VerticalOptions = LayoutOptions.Center,
                                    HeightRequest = 30,
                                    WidthRequest = 30,
                                    IsVisible = false
                                }.Column(2).Assign(out scanningIndicator)
                            }
                        }.Row(2),
                        new Button
                        {
                            Text = Language.Alert_GenericCancel,
                            HorizontalOptions = LayoutOptions.Center,
                            HeightRequest = 50,
                            WidthRequest = 200,
                            CornerRadius = 18,
                            FontSize = Device.Idiom == TargetIdiom.Phone ? 14 : 20,                            
                            BackgroundColor = Color.LightGray,
                            TextColor = Color.Black,
                        }.Row(3)
                        .Invoke(x=>x.Clicked += (s,e)=> Dismiss(null))
                    }
                }
            };

            // Handlers are attached before the background task starts the first scan, so no
            // discovery from that scan arrives without a handler.
            Dismissed += BluetoothLEScanPopup_Dismissed;
            bleAdapter.DeviceDiscovered += Adapter_DeviceDiscovered;
            ble.StateChanged += Ble_StateChanged;

            // Runs outside the constructor so the popup can appear before the permission prompt
            // and scan. On Android with major version 12 or higher, the permission check and
            // request run on the main thread, and any exception from them is swallowed so the scan
            // is still attempted.
            _ = Task.Run(async () => 
            {
                if (Device.RuntimePlatform == Device.Android)
                {
                    if (DeviceInfo.Version.Major >= 12)
                    {
                        try
                        {
                            await Device.InvokeOnMainThreadAsync(async () =>
                            {
                                var permission = DependencyService.Get<IBluetoothPermission>();
                                var status = await permission.CheckStatusAsync();
                                if (status != PermissionStatus.Granted)
                                    await permission.RequestAsync();
                            });
                        }
                        catch (Exception) { }
                    }
                }
                await ScanForDevices();
            });
            
        }

        private void Ble_StateChanged(object sender, BluetoothStateChangedArgs e)
        {
            // Any state other than On shows the off/unavailable message with the warning icon;
            // returning to On only clears it and does not start a new scan.
            if (e.NewState != BluetoothState.On)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    scanLabel.Text = Language.Collect_BleBeacon_OffOrUnavailable;
                    failureImg.IsVisible = true;
                });
            }
            else
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    scanLabel.Text = "";
                    failureImg.IsVisible = false;
                });
            }
        }

        private void BluetoothLEScanPopup_Dismissed(object sender, PopupDismissedEventArgs e)
        {
            // The stop request is issued without awaiting it, so the handler removal below does
            // not wait for scanning to end.
            if (bleAdapter.IsScanning)
                bleAdapter.StopScanningForDevicesAsync();
        
            // the adapter is a singleton: let go of this popup's handlers
            bleAdapter.DeviceDiscovered -= Adapter_DeviceDiscovered;
            ble.StateChanged -= Ble_StateChanged;
        }


        /// <summary>
        /// Checks run in order, and the device is dropped at the first that fails: advertisement
        /// records present, a complete 16-bit UUID list of at least two bytes whose first two bytes
        /// equal the Eddystone UUID bytes, a service data record, and a parse result that is not
        /// null.
        /// </summary>
        private void Adapter_DeviceDiscovered(object sender, DeviceEventArgs e)
        {
            if (e.Device.AdvertisementRecords != null)
            {
                var adv = e.Device.AdvertisementRecords;
                var serviceUuid = adv.FirstOrDefault(x => x.Type == AdvertisementRecordType.UuidsComplete16Bit);
                if(serviceUuid!=null && serviceUuid.Data.Length > 1)
                {
                    if(serviceUuid.Data[0]==EddystoneInfo.UUID_upper && serviceUuid.Data[1] == EddystoneInfo.UUID_lower)
                    {
                        var serviceData = adv.FirstOrDefault(x => x.Type == AdvertisementRecordType.ServiceData);
                        if(serviceData!=null)
                        {
                            var info = EddystoneParser.GetInfoFromServiceAdvertisementData(serviceData.Data);
                            if (info != null)
                            {
                                //get the feature for the device
                                if (DataModels.SessionItem.IsValidID(info.onpozCustom))
                                {
                                    // A valid custom ID is looked up by FeatureGUID in the
                                    // selected project's tag collection and the first match wins;
                                    // an invalid ID falls through to the Unassigned item, which
                                    // shows the beacon URL instead.
                                    var featureThatMatch = collectManager.MySelectedProject.TagCollection.FirstOrDefault(x => x.FeatureGUID == info.onpozCustom);
                                    if (featureThatMatch != null)
                                    {
                                        var featureName = featureThatMatch.FeatureClass.Name;
                                        // The label replaces the feature class name only when it
                                        // is non-empty and differs from the GUID: with Label "" or
                                        // Label equal to FeatureGUID the class name is shown, and
                                        // with Label "Pump 3" the title is "Pump 3".
                                        if (featureThatMatch.Label != "" && featureThatMatch.Label != featureThatMatch.FeatureGUID)
                                            featureName = featureThatMatch.Label;
                                        

                                        // Only matched items get a tap handler, which dismisses
                                        // with the feature. Each discovery event adds another
                                        // item, and the list is emptied only when a scan starts.
                                        // The symbol is drawn from the feature class symbology
                                        // with the item's fill override.
                                        stackBeacons.Children.Add(new CustomListItem
                                        {
                                            Title = featureName,
                                            SubTitle = info.onpozCustom,
                                            Value = e.Device.Rssi+" dBm",
                                            SvgString = SVGSymbolGenerator.GenerateSVGContent(featureThatMatch.FeatureClass.Symbology, 0, 0, false, RGBCubeTypeEnum.None, featureThatMatch.SymbolFillOverride)
                                        }.Invoke(x => x.TapGesture.Tapped += (s, evArg) => Dismiss(featureThatMatch)));
                                    }
                                    else
                                    {
                                        // A valid ID with no feature in this project gets the
                                        // beacon icon and no tap action, so it cannot be chosen.
                                        stackBeacons.Children.Add(new CustomListItem
                                        {
                                            Title = Language.Collect_BleBeacon_UnassignedForProject,
                                            SubTitle = info.onpozCustom, 
                                            Value = e.Device.Rssi+" dBm",
                                            ImageFileName = "icon_Collect_Beacon.png"
                                        });
                                    }
                                }
                                else
                                {
                                    // Beacons without a valid custom ID are listed by their parsed
                                    // URL and also have no tap action.
                                    stackBeacons.Children.Add(new CustomListItem
                                    {
                                        Title = Language.Collect_BleBeacon_Unassigned,
                                        SubTitle = info.URL,
                                        Value = e.Device.Rssi+" dBm",
                                        ImageFileName = "icon_Collect_Beacon.png"
                                    });
                                }
                            }
                            
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Called from the constructor's background task and from the rescan button; every UI
        /// change in it goes through BeginInvokeOnMainThread.
        /// </summary>
        async Task ScanForDevices()
        {
            // All three checks must pass; otherwise the warning is shown and no scan starts, and
            // the previous list stays in place.
            if (!ble.IsOn || !ble.IsAvailable || ble.State!=BluetoothState.On)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    scanLabel.Text = Language.Collect_BleBeacon_OffOrUnavailable;
                    failureImg.IsVisible = true;
                });
                return;
            }

            // The rescan button and activity indicator share column 2 of the status row, so hiding
            // one and showing the other swaps them for the duration of the scan.
            Device.BeginInvokeOnMainThread(() =>
            {
                stackBeacons.Children.Clear();
                rescanButton.IsVisible = false;
                scanningIndicator.IsVisible = true;
                scanningIndicator.IsRunning = true;
                scanLabel.Text = Language.Collect_BleBeacon_Scanning;
                failureImg.IsVisible = false;
            });

            // The service UUID filter asks the adapter for Eddystone advertisers only, while
            // Adapter_DeviceDiscovered still checks the records itself.
            var serviceUuid = new Guid[] { EddystoneInfo.EddystoneUUID };
            ScanFilterOptions scanFilerOptions = new ScanFilterOptions() { ServiceUuids = serviceUuid };
            // Any exception from starting or waiting ends in an awaited stop request, and the
            // status row is still reset below.
            try
            {
                // The token cancels after 20000 ms. The registration stops the adapter at that
                // moment, and the loop spins until the token is cancelled or the adapter no longer
                // reports scanning.
                using var cts = new CancellationTokenSource(20000);//20 second timeout
                await bleAdapter.StartScanningForDevicesAsync(scanFilerOptions, null, false, cts.Token);
                cts.Token.Register(() => bleAdapter.StopScanningForDevicesAsync());
                do { } while (!cts.IsCancellationRequested && bleAdapter.IsScanning);
            }
            catch (Exception) { await bleAdapter.StopScanningForDevicesAsync(); }
            
            // Restores the rescan button. An empty list after the scan shows the no-devices
            // message with the warning icon, and otherwise the message is cleared.
            Device.BeginInvokeOnMainThread(() =>
            {
                scanningIndicator.IsVisible = false;
                scanningIndicator.IsRunning = false;
                rescanButton.IsVisible = true;
                if (stackBeacons.Children.Count == 0)
                {
                    scanLabel.Text = Language.Collect_BleBeacon_NoDevices;
                    failureImg.IsVisible = true;
                }
                else
                {
                    scanLabel.Text = "";
                    failureImg.IsVisible = false;
                }

            });
        }
    }
}
