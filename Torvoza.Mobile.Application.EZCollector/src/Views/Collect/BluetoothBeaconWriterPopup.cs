/*
 * Scans for Bluetooth LE devices that advertise one fixed service, lists each one found, and
 * writes the chosen feature's identifier into the device the user taps. The constructor builds the
 * layout, subscribes to device discovery and Bluetooth state events, then, on a background task,
 * asks for the Bluetooth permission on newer Android and starts the first scan. Each discovered
 * device's advertised local name is matched as a prefix of the selected project's tag
 * FeatureGUIDs, so a row shows either the matching tag or an unassigned beacon. Tapping a row
 * stops scanning, connects, writes two characteristics, and disconnects. Dismissing the popup
 * stops a running scan and detaches the handlers.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Essentials;
using Xamarin.CommunityToolkit.Markup;
using Xamarin.CommunityToolkit.UI.Views;
using Torvoza.Common.SVG;
using Torvoza.Mobile.Application.EZCollector.CustomControls;
using Torvoza.Mobile.Application.EZCollector.DataManagement;
using Plugin.BLE;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.Exceptions;
using static Xamarin.CommunityToolkit.Markup.GridRowsColumns;
namespace Torvoza.Mobile.Application.EZCollector.Views.Collect
{
    /// <summary>
    /// The scan, state-change and connect paths all report progress through one shared status row:
    /// a label, success and failure icons, and a rescan button that swaps places with a spinner.
    /// </summary>
    class BluetoothBeaconWriterPopup: Popup
    {
        readonly CollectManager collectManager = CollectManager.Instance();
        readonly double titleIconSize = DeviceInfo.Idiom == DeviceIdiom.Phone ? 20 : 40;
        /// <summary>
        /// Both fields come from the plugin's shared CrossBluetoothLE.Current instance, so the
        /// handlers added in the constructor outlive the popup unless the Dismissed handler removes
        /// them.
        /// </summary>
        IBluetoothLE ble = CrossBluetoothLE.Current;
        IAdapter bleAdapter = CrossBluetoothLE.Current.Adapter;

        readonly StackLayout stackBeacons;
        readonly RoundButton rescanButton;
        readonly ActivityIndicator scanningIndicator;
        readonly AutoSizeLabel scanLabel;
        readonly Image successImg;
        readonly Image failureImg;
        /// <summary>
        /// The feature whose FeatureGUID is written; ConnectToDevice takes its first eight
        /// characters, so a shorter FeatureGUID makes the write throw and ends in the failure
        /// status.
        /// </summary>
        DataModels.FeatureItem featureItemToWrite;

        internal BluetoothBeaconWriterPopup(DataModels.FeatureItem _featureItemToWrite) 
        {
            featureItemToWrite = _featureItemToWrite;
            // Phones get a 300 x 300 popup and other idioms 400 x 300.
            var width = DeviceInfo.Idiom == DeviceIdiom.Phone ? 300 : 400;
            Size = new Size(width, 300);
            Color = Color.Transparent;
            // Grid rows: a 40-high title, a star-sized scrolling beacon list, a 40-high status row
            // and a 50-high cancel button. In the status row the success and failure icons share
            // column 0, and every status update sets at least one of them hidden, so at most one
            // shows.
            Content = new Frame
            {
                CornerRadius = 10,
                Padding = 10,
                BackgroundColor = Color.White,
                Content = new Grid
                {
                    RowDefinitions = Rows.Define((40), Star, (40), (50)),
                    Children =
                    {
                        new AutoSizeLabel
                        {
                            Text = EZCollector.Resources.Language.Collect_BleBeacon_WriteTo,
                            PhoneFontSize = 16,
                            FontAttributes = FontAttributes.Bold,
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            VerticalTextAlignment = TextAlignment.Center
                        }.Row(0),
                        new ScrollView
                        {
                            VerticalOptions = LayoutOptions.FillAndExpand,
                            Content = new StackLayout { }.Assign(out stackBeacons)
                        }.Row(1),
                        new Grid
                        {
                            ColumnDefinitions = Columns.Define(20, Star, 40),
                            Children = {
                                new Image
                                {HeightRequest = 20, WidthRequest = 20, Source = ImageSource.FromFile("icon_Check_Green.png"), IsVisible = false }.Column(0).Assign(out successImg),
                                new Image
                                {HeightRequest = 20, WidthRequest = 20, Source = ImageSource.FromFile("icon_Warning.png"), IsVisible = false }.Column(0).Assign(out failureImg),
                                new AutoSizeLabel { Text = "",
                                    PhoneFontSize = 14,
                                    LineBreakMode = LineBreakMode.TailTruncation,
                                    VerticalTextAlignment = TextAlignment.Center
                                }.Column(1).Assign(out scanLabel),
                                new RoundButton
                                {
                                    HorizontalOptions = LayoutOptions.Center,
                                    HeightRequest = 40,
                                    WidthRequest = 40,
                                    Source = ImageSource.FromFile("button_Collect_RescanBLE.png"),
                                    IsVisible = true
                                }.Column(2).Assign(out rescanButton).Invoke(x =>
                                    x.Clicked += async (sender, e) => { await ScanForDevices(); }
                                ),
                                new ActivityIndicator { HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center, HeightRequest = 30, WidthRequest = 30, IsVisible = false }.Column(2).Assign(out scanningIndicator)
                            }
                        }.Row(2),

                        new Button
                        {
                            Text = EZCollector.Resources.Language.Alert_GenericCancel,
                            HorizontalOptions = LayoutOptions.Center,
                            HeightRequest = 50,
                            WidthRequest = 200,
                            CornerRadius = 18,
                            FontSize = (Device.Idiom == TargetIdiom.Phone ? 14 : 20),
                            BackgroundColor = Color.LightGray,
                            TextColor = Color.Black
                        }.Row(3).Invoke(x =>
                            x.Clicked += (sender, e) => { Dismiss(null); }
                        )
                    }
                }
            };

            // Subscriptions come after Content is built, because the handlers write to
            // stackBeacons, scanLabel and the icons, which are assigned only inside that
            // initializer.
            Dismissed += BluetoothBeaconWriterPopup_Dismissed;
            bleAdapter.DeviceDiscovered += Adapter_DeviceDiscovered;
            ble.StateChanged += Ble_StateChanged;
            
            // Runs off the UI thread. Only the permission prompt is pushed to the main thread, and
            // the first scan starts after it completes, whatever the result.
            Task.Run(async () =>
            {
                // The permission step applies only on Android with a major OS version of 12 or
                // higher; other platforms go straight to scanning.
                if(Device.RuntimePlatform == "Android" && DeviceInfo.Version.Major >= 12)
                {
                    try
                    {
                        await Device.InvokeOnMainThreadAsync(async () =>
                        {
                            if (await DependencyService.Get<Interfaces.IBluetoothPermission>().CheckStatusAsync() != PermissionStatus.Granted)
                            {
                                await DependencyService.Get<Interfaces.IBluetoothPermission>().RequestAsync();
                            }
                        });
                    }
                    catch (Exception e) { }
                }
                // Reached even if the permission call throws, because that exception is caught and
                // ignored, so a scan is always attempted.
                await ScanForDevices();
            });
        }

        /// <summary>
        /// Any state other than On shows the unavailable message, and On clears the status. Neither
        /// branch starts a scan; after Bluetooth comes back the user has to press rescan.
        /// </summary>
        private void Ble_StateChanged(object sender, Plugin.BLE.Abstractions.EventArgs.BluetoothStateChangedArgs e)
        {
            if (e.NewState != Plugin.BLE.Abstractions.Contracts.BluetoothState.On)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    scanLabel.Text = EZCollector.Resources.Language.Collect_BleBeacon_OffOrUnavailable;
                    failureImg.IsVisible = true;
                    successImg.IsVisible = false;
                });
            }
            else
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    scanLabel.Text = "";
                    failureImg.IsVisible = false;
                    successImg.IsVisible = false;
                });
            }
        }

        /// <summary>
        /// Stops a running scan, then detaches both handlers, so discoveries and state changes no
        /// longer reach this popup's controls.
        /// </summary>
        private void BluetoothBeaconWriterPopup_Dismissed(object sender, PopupDismissedEventArgs e)
        {
            if (bleAdapter.IsScanning)
            {
                bleAdapter.StopScanningForDevicesAsync();
            }
        
            // the adapter is a singleton: let go of this popup's handlers
            bleAdapter.DeviceDiscovered -= Adapter_DeviceDiscovered;
            ble.StateChanged -= Ble_StateChanged;
        }

        /// <summary>
        /// Adds one list row per discovery event. The list is cleared only when ScanForDevices
        /// starts, so rows build up across a single scan.
        /// </summary>
        private void Adapter_DeviceDiscovered(object sender, Plugin.BLE.Abstractions.EventArgs.DeviceEventArgs e)
        {
            // Devices without advertisement records are ignored and never listed.
            if ((e.Device.AdvertisementRecords != null))
            {
                var records = e.Device.AdvertisementRecords;
                // The complete local name is preferred over the short local name. A device that
                // advertises neither keeps the "No name" text.
                string deviceIdentifier = "No name";
                var cBLE143Record = records.FirstOrDefault(x => x.Type == Plugin.BLE.Abstractions.AdvertisementRecordType.CompleteLocalName);
                var circularBeaconRecord = records.FirstOrDefault(x => x.Type == Plugin.BLE.Abstractions.AdvertisementRecordType.ShortLocalName);
                if (cBLE143Record != null)
                {
                    deviceIdentifier = Encoding.UTF8.GetString(cBLE143Record.Data, 0, cBLE143Record.Data.Length);
                }
                else if (circularBeaconRecord != null)
                {
                    deviceIdentifier = Encoding.UTF8.GetString(circularBeaconRecord.Data, 0, circularBeaconRecord.Data.Length);
                }

                // The first tag whose FeatureGUID starts with the advertised name wins.
                // ConnectToDevice writes the first eight FeatureGUID characters into a device
                // characteristic; if a device advertises those characters as its name, this test
                // finds its tag, e.g. name "3f2a9c1b" matches FeatureGUID "3f2a9c1b-…".
                var tagItem = collectManager.MySelectedProject.TagCollection.FirstOrDefault(x => x.FeatureGUID.StartsWith(deviceIdentifier));
                if(tagItem != null)
                {
                    string displayText = tagItem.FeatureClass.Name;
                    // The tag label replaces the class name only when it is non-empty and differs
                    // from the FeatureGUID itself.
                    if(tagItem.Label != "" && tagItem.Label != tagItem.FeatureGUID)
                        displayText = tagItem.Label;
                    // Assigned tags are drawn with their feature-class symbol, and tapping the row
                    // connects to the device that raised this event.
                    stackBeacons.Children.Add(new CustomListItem
                    {
                        Title = displayText,
                        SubTitle = deviceIdentifier,
                        Value = e.Device.Rssi.ToString() + " dBm",
                        SvgString = Common.SVG.SVGSymbolGenerator.GenerateSVGContent(tagItem.FeatureClass.Symbology, 0, 0, false, Common.SVG.RGBCubeTypeEnum.None, tagItem.SymbolFillOverride),
                        BindingContext = e.Device
                    }.Invoke(x =>
                        x.TapGesture.Tapped += async (sdr, evArg) => { await ConnectToDevice(e.Device); }
                    )
                    );
                }
                else
                {
                    // Devices that match no tag are still listed and can still be written to,
                    // shown with a generic beacon icon.
                    stackBeacons.Children.Add(new CustomListItem
                    {
                        Title = EZCollector.Resources.Language.Collect_BleBeacon_Unassigned,
                        SubTitle = deviceIdentifier,
                        Value = e.Device.Rssi.ToString() + " dBm",
                        ImageFileName = "icon_Collect_Beacon.png",
                        BindingContext = e.Device
                    }.Invoke(x =>
                        x.TapGesture.Tapped += async (sdr, evArg) => { await ConnectToDevice(e.Device); }
                    )
                    );
                }
            }
        }

        /// <summary>
        /// Scans for up to 20 seconds with a service filter, toggling the spinner and rescan button
        /// around the scan. The list is cleared at the start, so each scan rebuilds it through
        /// Adapter_DeviceDiscovered.
        /// </summary>
        async Task ScanForDevices()
        {
            // Each of the three checks can fail separately. Any failure shows the unavailable
            // message and returns before the list is cleared, so the previous rows stay.
            if (!ble.IsOn || !ble.IsAvailable || ble.State != Plugin.BLE.Abstractions.Contracts.BluetoothState.On)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    scanLabel.Text = EZCollector.Resources.Language.Collect_BleBeacon_OffOrUnavailable;
                    failureImg.IsVisible = true;
                    successImg.IsVisible = false;
                });
                return;
            }
            Device.BeginInvokeOnMainThread(() =>
            {
                stackBeacons.Children.Clear();
                // Hiding the rescan button while the spinner runs keeps a second scan from being
                // started from the UI during this one.
                rescanButton.IsVisible = false;
                scanningIndicator.IsVisible = true;
                scanningIndicator.IsRunning = true;
                scanLabel.Text = EZCollector.Resources.Language.Collect_BleBeacon_Scanning;
                failureImg.IsVisible = false;
                successImg.IsVisible = false;
            });

            // Only devices advertising this service UUID are reported; ConnectToDevice later opens
            // the same service on the connected device.
            Guid[] uuidsToScan = new Guid[] { Guid.Parse("EF680100-9B35-4933-9B10-52FFA9740042") };
            var options = new Plugin.BLE.Abstractions.ScanFilterOptions { ServiceUuids = uuidsToScan };

            try
            {
                // The token source cancels itself after 20000 ms, which is 20 seconds.
                using (var cts = new CancellationTokenSource(20000))
                {
                    await bleAdapter.StartScanningForDevicesAsync(options, null, false, cts.Token);
                    CancellationToken token = cts.Token;
                    token.Register(() =>
                    {
                        throw new TimeoutException();
                    });
                    // Waits until the 20 seconds pass or the adapter reports that scanning has
                    // stopped.
                    while (true && !cts.IsCancellationRequested && bleAdapter.IsScanning) { }
                }
            }
            catch (Exception) { await bleAdapter.StopScanningForDevicesAsync(); }

            // Runs after a normal end and after any caught exception, which first stops the scan.
            // An empty list at this point shows the "no devices" message with the failure icon.
            Device.BeginInvokeOnMainThread(() =>
            {
                scanningIndicator.IsVisible = false;
                scanningIndicator.IsRunning = false;
                rescanButton.IsVisible = true;
                if (stackBeacons.Children.Count == 0)
                {
                    scanLabel.Text = EZCollector.Resources.Language.Collect_BleBeacon_NoDevices;
                    failureImg.IsVisible = true;
                    successImg.IsVisible = false;
                }
                else
                {
                    scanLabel.Text = "";
                    failureImg.IsVisible = false;
                    successImg.IsVisible = false;
                }
            });
        }

        /// <summary>
        /// Write sequence: stop scanning, connect, look up the service, write the 8-character name
        /// and the Eddystone-encoded FeatureGUID, show success for 2 seconds, then dismiss. Every
        /// path disconnects in finally.
        /// </summary>
        async Task ConnectToDevice(IDevice btDevice)
        {
            // Scanning is stopped before connecting, so no discovery rows are added while the
            // write is in progress.
            if (bleAdapter.IsScanning)
            {
                await bleAdapter.StopScanningForDevicesAsync();
            }

            Device.BeginInvokeOnMainThread(() =>
            {
                rescanButton.IsVisible = false;
                scanningIndicator.IsVisible = true;
                scanningIndicator.IsRunning = true;
                scanLabel.Text = EZCollector.Resources.Language.Collect_BleBeacon_Writing;
                failureImg.IsVisible = false;
                successImg.IsVisible = false;
            });

            try
            {
                await bleAdapter?.ConnectToDeviceAsync(btDevice);
                // The connected device is found by matching its Name to the tapped device. The
                // write steps run only when both this lookup and the service lookup return a
                // result.
                var connectedDevice = bleAdapter.ConnectedDevices.FirstOrDefault(x => x.Name == btDevice.Name);
                if(connectedDevice != null)
                {
                    var service = await connectedDevice.GetServiceAsync(Guid.Parse("EF680100-9B35-4933-9B10-52FFA9740042"));
                    if (service != null)
                    {
                        var eddyStoneCharacteristic = await service.GetCharacteristicAsync(Guid.Parse("EF680105-9B35-4933-9B10-52FFA9740042"));
                        var deviceNameCharacteristic = await service.GetCharacteristicAsync(Guid.Parse("EF680101-9B35-4933-9B10-52FFA9740042"));
                        // Writes the first eight FeatureGUID characters as ASCII bytes, e.g.
                        // "3f2a9c1b" becomes 8 bytes. This is the same prefix
                        // Adapter_DeviceDiscovered compares with advertised names.
                        await deviceNameCharacteristic.WriteAsync(UTF8Encoding.ASCII.GetBytes(featureItemToWrite.FeatureGUID.Substring(0, 8)));

                        // The full FeatureGUID, not just the prefix, is encoded as an Eddystone
                        // URL frame by Utilities.EddystoneParser, then written to the second
                        // characteristic.
                        var encodedData = Utilities.EddystoneParser.GetEncodedDataFromEddystoneInfo(new Utilities.EddystoneInfo
                        {
                            URL = featureItemToWrite.FeatureGUID,
                            Type = Utilities.EddystoneType.URL
                        });
                        await eddyStoneCharacteristic.WriteAsync(encodedData);
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            rescanButton.IsVisible = true;
                            scanningIndicator.IsVisible = false;
                            scanningIndicator.IsRunning = false;
                            scanLabel.Text = EZCollector.Resources.Language.Collect_BleBeacon_WritingSuccess;
                            failureImg.IsVisible = false;
                            successImg.IsVisible = true;
                        });
                        // The success icon stays up for 2 seconds before Dismiss, which fires the
                        // Dismissed handler and detaches the adapter events.
                        await Task.Delay(2000);
                        Dismiss(null);
                        
                    }
                }
            }
            catch (DeviceConnectionException e)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    rescanButton.IsVisible = true;
                    scanningIndicator.IsVisible = false;
                    scanningIndicator.IsRunning = false;
                    scanLabel.Text = EZCollector.Resources.Language.Collect_BleBeacon_WritingFailure;
                    failureImg.IsVisible = true;
                    successImg.IsVisible = false;
                });
            }
            catch (Exception e)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    rescanButton.IsVisible = true;
                    scanningIndicator.IsVisible = false;
                    scanningIndicator.IsRunning = false;
                    scanLabel.Text = EZCollector.Resources.Language.Collect_BleBeacon_WritingFailure;
                    failureImg.IsVisible = true;
                    successImg.IsVisible = false;
                });
            }
            finally
            {
                // Disconnects after success, after either failure, and even after Dismiss has
                // already closed the popup.
                await bleAdapter?.DisconnectDeviceAsync(btDevice);
            }
        }
    }
}
