/*
 * Handles the collect page's media attributes (video, audio recording, audio import, download and
 * playback), finds features by barcode, NFC or Bluetooth scan, and sends JavaScript commands to
 * the map web view. The media handlers share the m_UserTappedEditPicture flag as a guard against
 * repeated taps, and audio recording state lives in the model's recorderHelper, which every audio
 * control uses. The scan methods all end the same way: select the matched feature in the model,
 * center the map on it through EvalJavaScriptCommand, then show its actions. JavaScript commands
 * go through a semaphore and are held in m_JSCommandQueue until WebOnNavigated first sees the main
 * page load; after that it sends the initial map setup and replays the queue through
 * DequeueJsCommands.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Torvoza.Mobile.Application.EZCollector.CustomControls;
using Torvoza.Mobile.Application.EZCollector.DataManagement;
using Torvoza.Mobile.Application.EZCollector.DataModels;
using Torvoza.Mobile.Application.EZCollector.Interfaces;
using Torvoza.Mobile.Application.EZCollector.Settings;
using Torvoza.Mobile.Application.EZCollector.Utilities;
using Torvoza.Mobile.Application.EZCollector.ViewModels;
using Torvoza.Mobile.Application.EZCollector.Web;
using Torvoza.Mobile.Library.FileAccess;
using Rg.Plugins.Popup.Extensions;
using Xam.Plugin.WebView.Abstractions.Delegates;
using Xamarin.CommunityToolkit.Extensions;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZXing.Mobile;
using ZXing.Net.Mobile.Forms;
using static Torvoza.Mobile.Application.EZCollector.Resources.Language;

namespace Torvoza.Mobile.Application.EZCollector.Views.Collect
{
    public partial class CollectPage : ContentPage, IJavaSriptCommand, ICollectorNavigation, ICollectorAlertMessage,
        ICollectorActionSheet
    {
        #region Media

        /// <summary>
        /// Asks for confirmation, then clears the video attribute's value and the preview image.
        /// Only the bound value and the preview change here; no file is touched, and the
        /// m_UserTappedEditPicture guard is not used.
        /// </summary>
        private async void ActionDeleteVideo_Clicked(object sender, EventArgs e)
        {
            if (await DisplayAlertMessage("", Alert_Video_Delete, Alert_Delete, Alert_GenericCancel))
            {
                // The sender is an ImageButton whose CommandParameter must hold the
                // CustomFormVideo, whose BindingContext must be the AttributeItem; these casts
                // have no fallback.
                var sourceContainer = (CustomFormVideo) ((ImageButton) sender).CommandParameter;
                var videoAttribute = (AttributeItem) sourceContainer.BindingContext;
                videoAttribute.AttributeValue = null;

                // The preview reset is posted to the main thread because it changes a UI control.
                Device.BeginInvokeOnMainThread(() =>
                {
                    sourceContainer.ImageSource = null;
                });
            }
        }

        /// <summary>
        /// Opens the video player page for the tapped attribute, but only when its value is a
        /// non-empty string file name; a null, non-string or empty value does nothing.
        /// </summary>
        private async void VideoAttribute_Tapped(object sender, EventArgs e)
        {
            // The guard flag is shared by all media handlers, so while one runs, and for 500 ms
            // after it ends, taps on any of them are ignored.
            if (m_UserTappedEditPicture)
            {
                return;
            }

            m_UserTappedEditPicture = true;

            try
            {
                // The tap gesture's parameter, not the sender, carries the AttributeItem.
                var attribute = (AttributeItem) ((TappedEventArgs) e).Parameter;

                if (attribute.AttributeValue != null)
                {
                    if (attribute.AttributeValue is string fileName)
                    {
                        if (fileName != "")
                        {
                            await Navigation.PushAsync(new VideoPlayerPage(attribute, m_Model.CurrentFeature.FeatureClassID));
                        }
                    }
                }
            }
            catch
            {
                // ignored
            }
            finally
            {
                // The guard stays set for 500 ms after the handler ends, so a second tap within
                // that time is dropped instead of pushing a second page.
                await Task.Delay(500);
                m_UserTappedEditPicture = false;
            }
        }

        /// <summary>
        /// Starts an audio recording for the tapped control. If a recording is already running,
        /// possibly on another control, the user must first agree to stop it; it is then saved into
        /// whichever control was recording. If the tapped attribute already has a value, the user
        /// must confirm replacing it. Recording starts only once microphone permission is granted.
        /// </summary>
        private async void ActionRecordAudio_Clicked(object sender, EventArgs e)
        {
            if (m_UserTappedEditPicture)
            {
                return;
            }

            m_UserTappedEditPicture = true;

            try
            {
                var sourceContainer = (CustomFormAudio) sender;
                var audioAttribute = (AttributeItem) sourceContainer.BindingContext;

                // There is one recorderHelper on the model, so only one recording can run at a
                // time across all audio controls.
                if (m_Model.recorderHelper.IsRecording)
                {
                    if (await DisplayAlertMessage("", Alert_Sound_Stop, Alert_GenericOK, Alert_GenericCancel))
                    {
                        await m_Model.recorderHelper.StopAndSaveRecording();

                        // The saved recording belongs to the control flagged IsRecording, which
                        // may differ from the sender, so every audio control in the attribute list
                        // is checked.
                        foreach (var view in m_AttributesListView.Children)
                        {
                            if (view is CustomFormAudio)
                            {
                                var attr = (CustomFormAudio) view;

                                if (attr.IsRecording)
                                {
                                    attr.IsRecording = false;
                                    // The control gets the full path for playback and a label
                                    // built from the recording time; the '/' and ':' in the format
                                    // take the current culture's date and time separators.
                                    attr.SoundSource = m_Model.recorderHelper.FilePath;
                                    attr.SoundName = m_Model.recorderHelper.RecordingTime.ToString("yyyy/MM/dd HH:mm:ss");

                                    var myAttr = (AttributeItem) attr.BindingContext;
                                    // The attribute stores only the file name, not the path.
                                    myAttr.AttributeValue = m_Model.recorderHelper.FileName;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Cancelling leaves the running recording as it is; the return still
                        // passes through finally, so the guard is released after the delay.
                        return;
                    }
                }

                // If the sender was the control that was recording, its attribute got a value just
                // above, so the replace prompt also appears right after stopping.
                if (audioAttribute.AttributeValue != null)
                {
                    if (!await DisplayAlertMessage("", Collecting_Sound_Replace, Alert_GenericOK, Alert_GenericCancel))
                    {
                        return;
                    }
                }

                // Permission is requested only when not already granted; if it is still not
                // granted afterwards, the method ends with no message.
                var status = await Permissions.CheckStatusAsync<Permissions.Microphone>();

                if (status != PermissionStatus.Granted)
                {
                    status = await Permissions.RequestAsync<Permissions.Microphone>();
                }

                if (status == PermissionStatus.Granted)
                {
                    sourceContainer.IsRecording = true;

                    // The file name is built from the feature class ID, the feature GUID and the
                    // attribute ID, with no extension argument here, unlike the library import
                    // below.
                    string recordingName = Manager.FileMngr.CreateRecordingFileName(m_Model.CurrentFeature.FeatureClass.FeatureClassID, m_Model.CurrentFeature.FeatureGUID, audioAttribute.Id);

                    var recordFile = await Manager.FileMngr.GetCandidateAttributeFile(Manager.MySelectedProject.ID, recordingName, true, AttributeFileTypeEnum.Sound);

                    // The target file must be set on the helper before StartRecording is called.
                    m_Model.recorderHelper.SetRecorderFile(recordFile);
                    m_Model.recorderHelper.StartRecording();
                }
            }
            catch
            {
                // ignored
            }
            finally
            {
                await Task.Delay(500);
                m_UserTappedEditPicture = false;
            }
        }

        /// <summary>
        /// Stops the running recording and stores it on the sender's attribute. All audio controls
        /// leave the recording state first; the value is kept only when saving reports success and
        /// the file is not empty, otherwise the corrupted-sound alert is shown.
        /// </summary>
        private async void ActionStopRecord_Clicked(object sender, EventArgs e)
        {
            if (m_UserTappedEditPicture)
            {
                return;
            }

            m_UserTappedEditPicture = true;

            try
            {
                var sourceContainer = (CustomFormAudio) sender;
                var audioAttribute = (AttributeItem) sourceContainer.BindingContext;

                sourceContainer.IsRecording = false;

                foreach (var view in m_AttributesListView.Children)
                {
                    if (view is CustomFormAudio)
                    {
                        var attr = (CustomFormAudio) view;
                        // Every audio control is reset, so none stays in the recording state
                        // whatever happens next.
                        attr.IsRecording = false;
                    }
                }

                if (await m_Model.recorderHelper.StopAndSaveRecording())
                {
                    // A zero-length file counts as a failed recording, just like a false result
                    // from StopAndSaveRecording.
                    if (new FileInfo(m_Model.recorderHelper.FilePath).Length > 0)
                    {
                        audioAttribute.AttributeValue = m_Model.recorderHelper.FileName;
                        sourceContainer.SoundSource = m_Model.recorderHelper.FilePath;
                        sourceContainer.SoundName = m_Model.recorderHelper.RecordingTime.ToString("yyyy/MM/dd HH:mm:ss");
                        // Returning here skips the corruption alert below.
                        return;
                    }
                }

                // Reached when saving returned false or the file was empty.
                await DisplayAlert(null, Alert_Sound_Corrupted, Alert_GenericOK);
            }
            catch
            {
                // ignored
            }
            finally
            {
                await Task.Delay(500);
                m_UserTappedEditPicture = false;
            }
        }

        /// <summary>
        /// Lets the user pick an existing audio file and copies it into the project's sound
        /// attribute file. The attribute then refers to the copy under a generated name.
        /// </summary>
        private async void ActionFromAudioLibrary_Clicked(object sender, EventArgs e)
        {
            if (m_UserTappedEditPicture)
            {
                return;
            }

            m_UserTappedEditPicture = true;

            try
            {
                var sourceContainer = (CustomFormAudio) sender;
                var audioAttribute = (AttributeItem) sourceContainer.BindingContext;

                // Each platform filters differently: a type identifier on iOS, a MIME pattern on
                // Android and extensions on UWP.
                var customFileType =
                    new FilePickerFileType(
                        new Dictionary<DevicePlatform, IEnumerable<string>>
                        {
                            {DevicePlatform.iOS, new[] {"public.audio"}},
                            {DevicePlatform.Android, new[] {"audio/*"}},
                            {DevicePlatform.UWP, new[] {".m4a", ".mp3", ".wav"}}
                        });

                // PickAsync gives null when the user cancels, and then nothing changes.
                var result = await FilePicker.PickAsync(new PickOptions
                {
                    PickerTitle = "Please select an audio file",
                    FileTypes = customFileType
                });

                if (result != null)
                {
                    // The picked file's extension is kept in the generated name, so picking
                    // "clip.mp3" passes ".mp3" to CreateRecordingFileName.
                    string extension = Path.GetExtension(result.FileName);
                    string recordingName = Manager.FileMngr.CreateRecordingFileName(m_Model.CurrentFeature.FeatureClass.FeatureClassID, m_Model.CurrentFeature.FeatureGUID, audioAttribute.Id, extension);

                    var recordFile = await Manager.FileMngr.GetCandidateAttributeFile(Manager.MySelectedProject.ID, recordingName, true, AttributeFileTypeEnum.Sound);

                    // If no target file is obtained, the pick is silently dropped.
                    if (recordFile != null)
                    {
                        using (var stream = await result.OpenReadAsync())
                        {
                            using (var fileStream = File.OpenWrite(recordFile.Path))
                            {
                                // The source stream is rewound to its start before the bytes are
                                // copied into the project file.
                                stream.Seek(0, SeekOrigin.Begin);
                                await stream.CopyToAsync(fileStream);
                            }
                        }

                        // The attribute stores the generated name, playback uses the copy's path,
                        // and the label shows the picked file's own name instead of a recording
                        // time.
                        audioAttribute.AttributeValue = recordFile.Name;
                        sourceContainer.SoundSource = recordFile.Path;
                        sourceContainer.SoundName = result.FileName;
                    }
                }
            }
            catch
            {
                // ignored
            }
            finally
            {
                await Task.Delay(500);
                m_UserTappedEditPicture = false;
            }
        }

        /// <summary>
        /// Same as the video delete, except that the sender is the CustomFormAudio itself; only the
        /// bound value and the sound source are cleared.
        /// </summary>
        private async void ActionDeleteAudio_Clicked(object sender, EventArgs e)
        {
            if (await DisplayAlertMessage("", Alert_Sound_Delete, Alert_Delete, Alert_GenericCancel))
            {
                var sourceContainer = (CustomFormAudio) sender;
                var audioAttribute = (AttributeItem) sourceContainer.BindingContext;
                audioAttribute.AttributeValue = null;

                Device.BeginInvokeOnMainThread(() => { sourceContainer.SoundSource = null; });
            }
        }

        /// <summary>
        /// Downloads the attribute's sound file from the server into the local attribute file. On
        /// success it requests a ".sent" file in the sound folder and reloads the control; on
        /// failure it deletes the local file.
        /// </summary>
        private async void CollectPage_DownloadRecordingTapped(object sender, EventArgs e)
        {
            if (m_UserTappedEditPicture)
            {
                return;
            }

            m_UserTappedEditPicture = true;

            var sourceContainer = (CustomFormAudio) sender;
            var audioAttribute = (AttributeItem) sourceContainer.BindingContext;

            try
            {
                // IsDownloading is cleared in finally, so the control leaves its downloading state
                // even if the download throws.
                sourceContainer.IsDownloading = true;

                // The attribute value must be a string file name; it is used both to find the
                // local file and to request the media from the server.
                var attrIFile = await Manager.FileMngr.GetAttributeFile(Manager.MySelectedProject.ID, (string) audioAttribute.AttributeValue, true, AttributeFileTypeEnum.Sound);

                var serverResponse = await m_WebManager.GetMediaFromServer(m_Model.CurrentFeature.FeatureClass.FeatureClassID, (string) audioAttribute.AttributeValue, attrIFile, false);

                if (serverResponse.IsSuccess())
                {
                    var attrIFileFolder = await Manager.FileMngr.GetAttributesFolder(Manager.MySelectedProject.ID, AttributeFileTypeEnum.Sound);

                    if (attrIFileFolder != null)
                    {
                        // The companion file has the attribute file's base name with a ".sent"
                        // extension, so "abc.m4a" gives "abc.sent".
                        await attrIFileFolder.GetFileAsync(Path.GetFileNameWithoutExtension(attrIFile.Name) + ".sent", true);
                    }

                    // Setting null first makes SoundSource change even when the path is the same
                    // as before, so the control reloads the newly downloaded file.
                    sourceContainer.SoundSource = null;
                    sourceContainer.SoundSource = attrIFile.Path;
                }
                else
                {
                    // On a failed response the local file is deleted, so no incomplete file is
                    // left for playback.
                    await attrIFile.DeleteAsync();
                }
            }
            catch
            {
                //ignored
            }
            finally
            {
                sourceContainer.IsDownloading = false;

                await Task.Delay(500);

                m_UserTappedEditPicture = false;
            }
        }

        /// <summary>
        /// Opens the sound player popup for the control's current source; a null or empty source
        /// does nothing.
        /// </summary>
        private async void CollectPage_StartPlayerTapped(object sender, EventArgs e)
        {
            if (m_UserTappedEditPicture)
            {
                return;
            }

            m_UserTappedEditPicture = true;

            try
            {
                var sourceContainer = (CustomFormAudio) sender;
                var audioAttribute = (AttributeItem) sourceContainer.BindingContext;

                if (!string.IsNullOrEmpty(sourceContainer.SoundSource))
                {
                    await Task.Delay(200);
                    await Navigation.PushPopupAsync(new SoundPlayerPopup(sourceContainer.SoundSource));
                }
            }
            catch
            {
                // ignored
            }
            finally
            {
                await Task.Delay(500);
                m_UserTappedEditPicture = false;
            }
        }

        #endregion Media

        #region Scan

        /// <summary>
        /// Counts the scan methods the project supports. With more than one, a popup lets the user
        /// choose; with exactly one, that method runs directly; with none, nothing happens. For
        /// example, barcode plus NFC gives a count of 2 and shows the chooser.
        /// </summary>
        private async Task SelectNFCTagOrBarcode()
        {
            if ((projectHasBarcodeAttribute ? 1 : 0) + (projectHasNFCAttribute ? 1 : 0) + (projectHasBluetoothTagAttribute ? 1 : 0) > 1)
            {
                // The popup's result must be a string naming a method; a dismissal with any other
                // result starts no scan.
                if (await Xamarin.Forms.Application.Current.MainPage.Navigation
                    .ShowPopupAsync(new ScanMethodSelectorPopup(projectHasBarcodeAttribute, projectHasNFCAttribute, projectHasBluetoothTagAttribute)) is string selectedMethod)
                {
                    if (selectedMethod == "barcode")
                    {
                        // Only the barcode choice waits 1000 ms before scanning.
                        await Task.Delay(1000);
                        await SearchForBarcode();
                    }
                    else if (selectedMethod == "nfc")
                    {
                        await SearchForNFCTag();
                    }
                    else if (selectedMethod == "bluetoothbeacon")
                    {
                        await SearchForBluetoothTags();
                    }
                }
            }
            else if (projectHasBarcodeAttribute)
            {
                await SearchForBarcode();
            }
            else if (projectHasNFCAttribute)
            {
                await SearchForNFCTag();
            }
            else if (projectHasBluetoothTagAttribute)
            {
                await SearchForBluetoothTags();
            }
        }

        /// <summary>
        /// Reads an NFC tag and selects the feature whose NFC attribute holds the tag's text. UWP
        /// gets a not-available message. A disabled or unavailable reader gets another message.
        /// </summary>
        private async Task SearchForNFCTag()
        {
            if (Device.RuntimePlatform == "UWP")
            {
                await DisplayAlertMessage("", Collecting_Nfc_WindowsNotAvailable, Alert_GenericOK);
                return;
            }

            if (Plugin.NFC.CrossNFC.Current.IsEnabled && Plugin.NFC.CrossNFC.Current.IsAvailable)
            {
                var readResults = await Utilities.NFCManager.Instance().ScanAndReadNFCTag();
                // A null result or one of another type ends the method with no message.
                if (readResults != null && readResults is Dictionary<int, string>)
                {
                    var resultsList = (Dictionary<int, string>) readResults;
                    if (resultsList.Count == 0)
                    {
                        await DisplayAlertMessage("", Collecting_Nfc_Empty, Alert_GenericOK);
                    }
                    else
                    {
                        // Only the entry at key 1 is matched; without that key nothing happens.
                        if (resultsList.ContainsKey(1))
                        {
                            string nfcStringToFind = resultsList[1];

                            // A feature matches when any attribute that is not deleted or hidden,
                            // has an NFCIndex above zero and a non-null value equal to the tag
                            // text. The query is deferred, so each Count() and the ToList() below
                            // enumerate TagCollection again.
                            var matches = Manager.MySelectedProject.TagCollection
                                .Where(x => x.AttributesList.Any(y => !y.AttrDef.Deleted && !y.AttrDef.Hidden && y.AttrDef.NFCIndex > 0 && y.AttributeValue != null &&
                                                                      y.AttributeValue.ToString() == nfcStringToFind));

                            // No match shows a not-found message, one match is selected directly,
                            // and several matches go to a chooser popup.
                            if (matches.Count() == 0)
                            {
                                await DisplayAlertMessage("", Collect_FeatureFilter_NfcScan_NotFound, Alert_GenericOK);
                            }
                            else if (matches.Count() == 1)
                            {
                                var featureMatch = matches.FirstOrDefault();

                                if (featureMatch != null)
                                {
                                    // If the selection does not resolve to a feature in the list,
                                    // the method stops before the map is moved.
                                    m_Model.ChangeSelection(featureMatch.FeatureGUID);

                                    if (m_Model.SelectedFeatureInList == null)
                                    {
                                        return;
                                    }

                                    // The GUID is placed inside double quotes as the JavaScript
                                    // argument.
                                    await EvalJavaScriptCommand($"centerMapOnFeature(\"{featureMatch.FeatureGUID}\")");
                                    // The actions sheet is posted to the main thread and runs for
                                    // m_Model.MyFeature, not for featureMatch directly.
                                    Device.BeginInvokeOnMainThread(async () => { await m_Model.ShowActionsForSelectedFeature(m_Model.MyFeature); });
                                }
                            }
                            else
                            {
                                await Navigation.PushPopupAsync(new MultiFeatureSelectorPopup(matches.ToList()));
                            }
                        }
                    }
                }
            }
            else
            {
                await DisplayAlertMessage("", Collecting_Nfc_NotAvailable, Alert_GenericOK);
            }
        }

        /// <summary>
        /// Scans a barcode and selects the feature whose barcode attribute equals the scanned text.
        /// Outside UWP the scanner call returns the result directly; on UWP a scanner page is
        /// pushed modally and the result is handled in its event, after this method has returned.
        /// </summary>
        private async Task SearchForBarcode()
        {
            string scannedBarcode = null;

            if (Device.RuntimePlatform != "UWP")
            {
                var scanner = new MobileBarcodeScanner();
                var scanResponse = await scanner.Scan();

                // A null response, as when the scan is cancelled, does nothing.
                if (scanResponse != null)
                {
                    scannedBarcode = scanResponse.Text;

                    // Only attributes whose definition has Text.Barcode set count; a null Text
                    // counts as false, and the comparison is an exact, case-sensitive string
                    // match.
                    var matches = Manager.MySelectedProject.TagCollection
                        .Where(item => item.AttributesList.Any(x => x.AttributeValue != null && !x.AttrDef.Deleted && !x.AttrDef.Hidden && (x.AttrDef.Text?.Barcode ?? false) && x.AttributeValue.ToString().Equals(scannedBarcode)));

                    if (matches.Count() == 0)
                    {
                        await DisplayAlertMessage("", Collect_FeatureFilter_BarcodeScan_NotFound, Alert_GenericOK);
                    }
                    else if (matches.Count() == 1)
                    {
                        var featureMatch = matches.FirstOrDefault();

                        if (featureMatch != null)
                        {
                            m_Model.ChangeSelection(featureMatch.FeatureGUID);

                            if (m_Model.SelectedFeatureInList == null)
                            {
                                return;
                            }

                            await EvalJavaScriptCommand($"centerMapOnFeature(\"{featureMatch.FeatureGUID}\")");
                            Device.BeginInvokeOnMainThread(async () => { await m_Model.ShowActionsForSelectedFeature(m_Model.MyFeature); });
                        }
                    }
                    else
                    {
                        await Navigation.PushPopupAsync(new MultiFeatureSelectorPopup(matches.ToList()));
                    }
                }
            }
            else
            {
                // On UWP a ZXing scanner page with a custom overlay is used instead of
                // MobileBarcodeScanner.
                var overlay = new ZXingDefaultOverlay();

                var cancelButton = new Button
                {
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.End,
                    Text = Alert_GenericCancel,
                    TextColor = Color.White,
                    FontSize = 20,
                    BackgroundColor = Color.Transparent
                };

                // The cancel button only closes the modal scanner page.
                cancelButton.Clicked += (s, arg) => { Navigation.PopModalAsync(); };

                // The button goes into the overlay grid's first column and third row.
                overlay.Children.Add(cancelButton, 0, 2);

                var scanPage = new ZXingScannerPage(null, overlay);

                await Navigation.PushModalAsync(scanPage);

                // The handler is attached after the page is pushed; the method does not wait for a
                // scan.
                scanPage.OnScanResult += result =>
                {
                    // Scanning stops at the first result, so the page produces no further matches.
                    scanPage.IsScanning = false;

                    var matches = Manager.MySelectedProject.TagCollection
                        .Where(item => item.AttributesList.Any(x => !x.AttrDef.Deleted && !x.AttrDef.Hidden && (x.AttrDef.Text?.Barcode ?? false) && x.AttributeValue != null && x.AttributeValue.ToString()
                            .Equals(result.Text)));

                    // The UI work is posted to the main thread: after a 100 ms pause the scanner
                    // page is closed, then the same zero, one or many handling as above runs.
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await Task.Delay(100);
                        await Navigation.PopModalAsync();

                        if (matches.Count() == 0)
                        {
                            await DisplayAlertMessage("", Collect_FeatureFilter_BarcodeScan_NotFound, Alert_GenericOK);
                        }
                        else if (matches.Count() == 1)
                        {
                            var featureMatch = matches.FirstOrDefault();

                            if (featureMatch != null)
                            {
                                m_Model.ChangeSelection(featureMatch.FeatureGUID);

                                if (m_Model.SelectedFeatureInList == null)
                                {
                                    return;
                                }

                                await EvalJavaScriptCommand($"centerMapOnFeature(\"{featureMatch.FeatureGUID}\")");
                                Device.BeginInvokeOnMainThread(async () => { await m_Model.ShowActionsForSelectedFeature(m_Model.MyFeature); });
                            }
                        }
                        else
                        {
                            await Navigation.PushPopupAsync(new MultiFeatureSelectorPopup(matches.ToList()));
                        }
                    });
                };
            }
        }

        /// <summary>
        /// Shows the Bluetooth scan popup; only a FeatureItem result is selected, and anything
        /// else, including a dismissal, does nothing.
        /// </summary>
        private async Task SearchForBluetoothTags()
        {
            var scanResult = await Navigation
                .ShowPopupAsync(new BluetoothLEScanPopup());

            var tagMatch = scanResult as FeatureItem;
            if (tagMatch != null)
            {
                m_Model.ChangeSelection(tagMatch.FeatureGUID);

                if (m_Model.SelectedFeatureInList == null)
                {
                    return;
                }

                await EvalJavaScriptCommand($"centerMapOnFeature(\"{tagMatch.FeatureGUID}\")");
                Device.BeginInvokeOnMainThread(async () => { await m_Model.ShowActionsForSelectedFeature(m_Model.MyFeature); });
            }
        }

        #endregion Scan

        /// <summary>
        /// Sends one JavaScript command to the map web view, one at a time under semaphoreJS. It
        /// returns false when the command was skipped for visibility or queued before the page
        /// loaded, and true otherwise, even when injection threw or the web view was null.
        /// </summary>
        public async Task<bool> EvalJavaScriptCommand(string JSCommand, bool onlyIfVisible = false)
        {
            if (onlyIfVisible && !PresentOnScreen)
            {
                return false;
            }

            await semaphoreJS.WaitAsync();

            try
            {
                // Before the main page has loaded, commands are queued instead of sent;
                // "updateUserPosition" commands are dropped rather than queued.
                if (!m_boWebPageInitializedOnce)
                {
                    // The lock matches the one in DequeueJsCommands, which copies and clears the
                    // same list.
                    lock (m_JSCommandQueue)
                    {
                        if (!JSCommand.StartsWith("updateUserPosition"))
                        {
                            m_JSCommandQueue.Add(JSCommand);
                        }

                        // The queue holds at most 20 commands, dropping the oldest first; if 25
                        // commands arrive before the page loads, only the last 20 remain.
                        if (m_JSCommandQueue.Count > 20)
                        {
                            m_JSCommandQueue.RemoveAt(0);
                        }
                    }

                    // This return still runs the finally block, so the semaphore is released.
                    return false;
                }

                // Need to invoke on main thread as we are doing UI stuff
                await Device.InvokeOnMainThreadAsync(async () =>
                {
                    // With no web view the command is skipped silently, but the method still
                    // returns true.
                    if (m_webViewCollect != null)
                    {
                        await m_webViewCollect.InjectJavascriptAsync(JSCommand);
                    }
                });

                // The 100 ms pause happens while the semaphore is held, so sent commands are
                // spaced at least 100 ms apart.
                await Task.Delay(100);
            }
            catch (Exception)
            {
                // ignored
            }
            finally
            {
                semaphoreJS.Release();
            }

            return true;
        }

        /// <summary>
        /// The first time a navigation to the main page URL completes, and no retry is pending,
        /// marks the page as loaded for both the page and the model, then on a background task sets
        /// the map up in order: tile provider, last position, queued commands, zoom control,
        /// measure tool, big buttons. Any later navigation to the main page only adds the features
        /// to the map again.
        /// </summary>
        private void WebOnNavigated(object sender, string eventObj)
        {
            if (!m_boWebPageInitializedOnce && !m_UrlLoadIssue && eventObj.Contains(MAIN_PAGE_URL))
            {
                m_boWebPageInitializedOnce = true;
                m_Model.WebPageHasInitialized = true;

                Task.Run(async () =>
                {
                    // Set the basemap provider
                    await EvalJavaScriptCommand($"setTileProvider('{Enum.GetName(typeof(BaseMapProvider), AppSettings.BaseMap)}')");

                    // Center the MAP
                    if (AppSettings.LastFeatureLatitude != default && AppSettings.LastFeatureLongitude != default)
                    {
                        // Invariant culture keeps a '.' decimal separator in the JavaScript
                        // arguments, so 48.5 is never written as "48,5"; zoom level 17 is used.
                        // The map is centered only when both coordinates are non-zero.
                        await EvalJavaScriptCommand(string.Format(CultureInfo.InvariantCulture, "centerMapOnPosition({0}, {1}, 17)", AppSettings.LastFeatureLatitude, AppSettings.LastFeatureLongitude));
                    }

                    // Queued commands are replayed after the tile provider and position are set,
                    // and before the zoom, measure and button changes.
                    await DequeueJsCommands();

                    if (AppSettings.ZoomControlVisibility)
                    {
                        await EvalJavaScriptCommand("addZoomControl()");
                    }

                    if (!AppSettings.MeasureToolVisibility)
                    {
                        await EvalJavaScriptCommand("removeMeasureTool()");
                    }

                    // Tablets and desktops get the big-button mode.
                    if (Device.Idiom == TargetIdiom.Tablet || Device.Idiom == TargetIdiom.Desktop)
                    {
                        await EvalJavaScriptCommand($"setBigButtonMode()");
                    }
                });
            }
            else if (eventObj.Contains(MAIN_PAGE_URL))
            {
                // Features are added again on a background task with false as the argument.
                Task.Run(async () =>
                {
                    await m_Model.AddFeaturesOnMap(false);
                });
            }
        }

        /// <summary>
        /// Cancels navigation to any URL containing the Leaflet site and opens the Leaflet home
        /// page in the system browser, whatever path was requested. OpenStreetMap links are also
        /// cancelled but open with their full URL.
        /// </summary>
        private async void WebOnNavigating(object sender, DecisionHandlerDelegate eventObj)
        {
            if (eventObj.Uri.ToLower().Contains("leafletjs.com"))
            {
                eventObj.Cancel = true;
                await Browser.OpenAsync(new Uri("https://leafletjs.com"));
            }
            else if (eventObj.Uri.ToLower().StartsWith("https://www.openstreetmap.org"))
            {
                eventObj.Cancel = true;
                await Browser.OpenAsync(new Uri(eventObj.Uri));
            }

            // Every attempted URL is recorded, including cancelled ones; WebOnNavigationError
            // checks it to see whether the main page failed.
            m_LastUrl = eventObj.Uri;
        }

        /// <summary>
        /// When the main page fails before its first load, sets m_UrlLoadIssue, which keeps
        /// WebOnNavigated from initializing, for 2000 ms. The flag is then cleared and the page
        /// reloaded on the main thread.
        /// </summary>
        private void WebOnNavigationError(object sender, int e)
        {
            if (!m_boWebPageInitializedOnce && !m_UrlLoadIssue && m_LastUrl != null && m_LastUrl.Contains(MAIN_PAGE_URL))
            {
                m_UrlLoadIssue = true;

                Task.Run(async () =>
                {
                    await Task.Delay(2000);
                    m_UrlLoadIssue = false;
                    await Device.InvokeOnMainThreadAsync(() =>
                    {
                        // A web view already on the main page is refreshed; one with no source
                        // gets the main page and the "SendDataToCSharp" callback. Any other source
                        // is left alone.
                        if (m_webViewCollect.Source == MAIN_PAGE_URL)
                        {
                            m_webViewCollect.Refresh();
                        }
                        else if (m_webViewCollect.Source == null)
                        {
                            m_webViewCollect.Source = MAIN_PAGE_URL;
                            m_webViewCollect.AddLocalCallback("SendDataToCSharp", new Action<string>(OnDataReceivedFromJS));
                        }
                    });
                });
            }
        }

        /// <summary>
        /// Replays the queued commands in the order they were queued. When called from
        /// WebOnNavigated, m_boWebPageInitializedOnce is already true, so each command is sent
        /// instead of being queued again.
        /// </summary>
        private async Task DequeueJsCommands()
        {
            // run a copy: the queue may be cleared meanwhile (new project read)
            List<string> commands;
            lock (m_JSCommandQueue)
            {
                commands = m_JSCommandQueue.ToList();
                m_JSCommandQueue.Clear();
            }
            foreach (var cmd in commands)
            {
                // Each command is awaited and keeps the 100 ms spacing, so replaying a full queue
                // of 20 takes at least two seconds.
                await EvalJavaScriptCommand(cmd);
            }
        }
    }
}
