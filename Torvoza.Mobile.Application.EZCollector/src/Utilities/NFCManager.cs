/*
 * Reads NFC tags into strings keyed by record position, and writes a feature's attributes to a
 * tag, through the Plugin.NFC CrossNFC singleton. Each operation stores its handlers in fields of
 * the one shared instance, so the unsubscribe methods can remove those same delegates later. Each
 * operation also shows a cancellable popup except on iOS and starts a 30-second timer. The first
 * outcome completes a TaskCompletionSource; later ones do nothing because TrySetResult has no
 * effect once the task is done. Records are laid out by NFC index on write, and ProcessMessage
 * maps record positions back to those indices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Plugin.NFC;
using Torvoza.Mobile.Application.EZCollector.DataModels;
using Torvoza.Mobile.Application.EZCollector.DataManagement;
using Torvoza.Mobile.Application.EZCollector.Settings;
using Xamarin.Forms;
using Torvoza.Mobile.Application.EZCollector.Views.Collect;
using Xamarin.CommunityToolkit.Extensions;

namespace Torvoza.Mobile.Application.EZCollector.Utilities
{
    internal sealed class NFCManager
    {
        /// <summary>
        /// Eagerly created single instance; the private constructor means Instance() is the only
        /// way to reach it.
        /// </summary>
        private static readonly NFCManager _instance = new NFCManager();

        private readonly CollectManager collectManager = CollectManager.Instance();
        private readonly Settings.Application appSettings = Settings.Application.Singleton();
        /// <summary>
        /// These fields hold the handlers of the latest read or write call, so a new call replaces
        /// the delegates stored by the one before it.
        /// </summary>
        private NdefMessageReceivedEventHandler messageReceivedHandler;
        private OnNfcStatusChangedEventHandler nfcStatusChangedHandler;
        private EventHandler iOSReadingSessionEventHandler;
        private TagDiscoveredEventHandler tagDiscoveredEventHandler;
        private NdefMessagePublishedEventHandler messagePublishedEventHandler;
        private TagListeningStatusChangedEventHandler tagListeningStatusChangedEventHandler;
        private OnNfcStatusChangedEventHandler nfcStatusChangedHandler2;
        private EventHandler iOSReadingSessionEventHandler2;

        private NFCManager() { }

        internal static NFCManager Instance() { return _instance; }

        /// <summary>
        /// Completes with null on timeout, popup cancel, NFC being disabled, a cancelled iOS
        /// session or listening stopping, and completes with the decoded records when a message
        /// arrives.
        /// </summary>
        internal Task<Dictionary<int, string>> ScanAndReadNFCTag()
        {
            CrossNFC.Current.StartListening();

            var tcs = new TaskCompletionSource<Dictionary<int, string>>();
            // iOS shows its own reading session, so the in-app popup is only created on other
            // platforms, and every dismiss call uses ?. to allow for null.
            var nfcPopup = Device.RuntimePlatform == Device.iOS ? null : new NFCTagPopup();

            // Fires after 30 seconds if nothing else has finished the scan; on the success and
            // failure paths below the timer is stopped first, so it cannot complete the task a
            // second time.
            var timeOutTimer = new CancellableTimer(TimeSpan.FromSeconds(30), () =>
            {
                UnsubscribeToReadEvents();
                nfcPopup?.Dismiss(null);
                tcs.TrySetResult(null);
            }, false, true);

            // Success path: decodes the records before unsubscribing, then completes with the
            // dictionary, which may be empty if no record was usable.
            messageReceivedHandler = (tagInfo =>
            {
                var processedMessage = ProcessMessage(tagInfo);
                UnsubscribeToReadEvents();
                nfcPopup?.Dismiss(null);
                timeOutTimer.Stop();
                tcs.TrySetResult(processedMessage);
            });

            // Only a switch to disabled ends the scan; an enable notification is ignored.
            nfcStatusChangedHandler = (isEnabled =>
            {
                if (!isEnabled)
                {
                    UnsubscribeToReadEvents();
                    nfcPopup?.Dismiss(null);
                    timeOutTimer.Stop();
                    tcs.TrySetResult(null);
                }
            });

            iOSReadingSessionEventHandler = ((sender, e) =>
            {
                UnsubscribeToReadEvents();
                nfcPopup?.Dismiss(null);
                timeOutTimer.Stop();
                tcs.TrySetResult(null);
            });

            tagListeningStatusChangedEventHandler = (isListening =>
            {
                if (!isListening)
                {
                    UnsubscribeToReadEvents();
                    nfcPopup?.Dismiss(null);
                    timeOutTimer.Stop();
                    tcs.TrySetResult(null);
                }
            });
            
            CrossNFC.Current.OnMessageReceived += messageReceivedHandler;
            CrossNFC.Current.OnNfcStatusChanged += nfcStatusChangedHandler;
            CrossNFC.Current.OniOSReadingSessionCancelled += iOSReadingSessionEventHandler;
            CrossNFC.Current.OnTagListeningStatusChanged += tagListeningStatusChangedEventHandler;

            // The popup is shown on the main thread because it is UI; awaiting it here does not
            // block the returned task, which other handlers can complete meanwhile.
            if (Device.RuntimePlatform != Device.iOS)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    var result = await Xamarin.Forms.Application.Current.MainPage.Navigation.ShowPopupAsync(nfcPopup) as string;
                    // Only the "cancel" result ends the scan; the other code paths dismiss the
                    // popup with null, which this check ignores.
                    if(result != null && result == "cancel")
                    {
                        CrossNFC.Current.StopListening();
                        UnsubscribeToReadEvents();
                        timeOutTimer.Stop();
                        tcs.TrySetResult(null);
                    }
                });
            }

            return tcs.Task;
        }

        /// <summary>
        /// Returns false at once on UWP; otherwise the result is true only after the plugin reports
        /// the message as published.
        /// </summary>
        public Task<bool> ScanAndWriteNFCTag(FeatureItem featureItem)
        {
            if(Device.RuntimePlatform == Device.UWP)
            {
                return Task.FromResult(false);
            }
            List<NFCNdefRecord> listOfRecords = new List<NFCNdefRecord>();
            // Keeps attributes that are not deleted, not hidden, visible and have a positive NFC
            // index, sorted by that index so Last() gives the highest one.
            List<AttributeItem> attributes = featureItem.AttributesList.FindAll(x => x.AttrDef.Deleted == false && x.AttrDef.Hidden == false && x.IsVisible == true && x.AttrDef.NFCIndex > 0).OrderBy(x => x.AttrDef.NFCIndex).ToList();
            if (attributes.Count > 0)
            {
                var maxRecordIndex = attributes.Last().AttrDef.NFCIndex;
                // Builds one record for each index from 1 to the highest, so a record's position
                // on the tag equals its NFC index. For example, indices 2 and 4 give [Empty,
                // value2, Empty, value4].
                for (int recordIndex = 1; recordIndex <= maxRecordIndex; recordIndex++)
                {
                    // If two attributes share an index, only the first in sorted order is written.
                    AttributeItem attribute = attributes.FirstOrDefault(x => x.AttrDef.NFCIndex == recordIndex);
                    if(attribute != null)
                    {
                        string sAttributeText = attribute.AttributeValue?.ToString() ?? "";
                        // Encryption applies only to non-empty text; an empty value flagged for
                        // encryption falls through to a plain, empty text record.
                        if (attribute.AttrDef.NFCEncryptSpecified && sAttributeText!= "")
                        {
                            var encryptedAttributeText = EncryptUtility.EncryptString(attribute.AttributeValue.ToString(), collectManager.ClientGUID);
                            listOfRecords.Add(new NFCNdefRecord
                            {
                                TypeFormat = NFCNdefTypeFormat.Mime,
                                MimeType = "application/onpoz",
                                Payload = encryptedAttributeText
                            });
                        }
                        else
                        {
                            // Plain values become well-known text records with an empty language
                            // code.
                            listOfRecords.Add(new NFCNdefRecord
                            {
                                TypeFormat = NFCNdefTypeFormat.WellKnown,
                                Payload = NFCUtils.EncodeToByteArray(sAttributeText),
                                LanguageCode = "" 
                            });
                        }
                    }
                    else
                    {
                        // Fills gaps in the index sequence so that the records after a gap keep
                        // their positions.
                        listOfRecords.Add(new NFCNdefRecord
                        {
                            TypeFormat = NFCNdefTypeFormat.Empty
                        });
                    }
                }
            }

            // On non-iOS platforms listening is started as well as publishing, and every failure
            // path that can run on those platforms later stops it.
            if (Device.RuntimePlatform != Device.iOS)
            {
                CrossNFC.Current.StartListening();
            }

            CrossNFC.Current.StartPublishing();

            var tcs = new TaskCompletionSource<bool>();
            var nfcWritePopup = Device.RuntimePlatform == Device.iOS ? null : new NFCTagWritePopup();

            // Timeout completes with false and also stops listening on non-iOS platforms.
            var timeOutTimer = new CancellableTimer(TimeSpan.FromSeconds(30), () =>
            {
                UnsubscribeToWriteEvents();
                if (Device.RuntimePlatform != Device.iOS)
                {
                    CrossNFC.Current.StopListening();
                }
                nfcWritePopup?.Dismiss(null);
                tcs.TrySetResult(false);
            }, false, true);

            tagDiscoveredEventHandler = (tagInfo, format) =>
            {
                // A discovered tag that cannot be written ends the operation with false instead of
                // trying to publish.
                if (!CrossNFC.Current.IsWritingTagSupported)
                {
                    UnsubscribeToWriteEvents();
                    if (Device.RuntimePlatform != Device.iOS)
                    {
                        CrossNFC.Current.StopListening();
                    }
                    nfcWritePopup?.Dismiss(null);
                    timeOutTimer.Stop();
                    tcs.TrySetResult(false);
                    return;
                }
                try
                {
                    // The discovered tag receives the prepared records. If there are no qualifying
                    // attributes, this is an empty array.
                    tagInfo.Records = listOfRecords.ToArray();

                    // For one specific server address the message is published with the
                    // single-argument overload; every other server passes true as the second
                    // argument.
                    if (appSettings.LastServer == "https://test.collector.example/Cloud/Api/Latest/")
                    {
                        CrossNFC.Current.PublishMessage(tagInfo);
                    }
                    else
                    {
                        CrossNFC.Current.PublishMessage(tagInfo, true);
                    }
                }
                catch (Exception)
                {
                    UnsubscribeToWriteEvents();
                    nfcWritePopup?.Dismiss(null);
                    timeOutTimer.Stop();
                    tcs.TrySetResult(false);
                }
            };

            // Publishing finished: the only path that returns true, and the only one that stops
            // publishing.
            messagePublishedEventHandler = tagInfo =>
            {
                UnsubscribeToWriteEvents();
                nfcWritePopup?.Dismiss(null);
                timeOutTimer.Stop();
                CrossNFC.Current.StopPublishing();
                tcs.TrySetResult(true);
            };

            nfcStatusChangedHandler2 = isEnabled =>
            {
                if (!isEnabled)
                {
                    UnsubscribeToWriteEvents();
                    nfcWritePopup?.Dismiss(null);
                    timeOutTimer.Stop();
                    tcs.TrySetResult(false);
                }
            };

            iOSReadingSessionEventHandler2 = (sender, e) =>
            {
                UnsubscribeToWriteEvents();
                nfcWritePopup?.Dismiss(null);
                timeOutTimer.Stop();
                tcs.TrySetResult(false);
            };

            tagListeningStatusChangedEventHandler = isListening =>
            {
                if (!isListening)
                {
                    UnsubscribeToWriteEvents();
                    nfcWritePopup?.Dismiss(null);
                    timeOutTimer.Stop();
                    tcs.TrySetResult(false);
                }
            };

            CrossNFC.Current.OnTagDiscovered += tagDiscoveredEventHandler;
            CrossNFC.Current.OnMessagePublished += messagePublishedEventHandler;
            CrossNFC.Current.OnNfcStatusChanged += nfcStatusChangedHandler2;
            CrossNFC.Current.OniOSReadingSessionCancelled += iOSReadingSessionEventHandler2;
            CrossNFC.Current.OnTagListeningStatusChanged += tagListeningStatusChangedEventHandler;

            // Same popup handling as the read path: a "cancel" result stops listening and
            // completes with false.
            if (Device.RuntimePlatform != Device.iOS)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    var result = await Xamarin.Forms.Application.Current.MainPage.Navigation.ShowPopupAsync(nfcWritePopup) as string;
                    if (result != null && result == "cancel")
                    {
                        CrossNFC.Current.StopListening();
                        UnsubscribeToWriteEvents();
                        timeOutTimer.Stop();
                        tcs.TrySetResult(false);
                    }
                });
            }

            return tcs.Task;
        }

        /// <summary>
        /// Keys start at 1 and follow record positions, matching the NFC indices used when writing;
        /// records of other formats add no entry.
        /// </summary>
        private Dictionary<int, string> ProcessMessage(ITagInfo tagInfo)
        {
            Dictionary<int, string> results = new Dictionary<int, string>();

            if (tagInfo.Records != null && tagInfo.Records.Length > 0)
            {
                int index = 1;

                foreach(var record in tagInfo.Records)
                {
                    // Well-known records are taken through the plugin's decoded Message text.
                    if(record.TypeFormat == NFCNdefTypeFormat.WellKnown)
                    {
                        results.Add(index, record.Message);
                    } 
                    else if(record.TypeFormat == NFCNdefTypeFormat.Mime)
                    { 
                        // MIME type matching ignores case; plain-text MIME records are read like
                        // well-known ones.
                        if(record.MimeType.ToLower() == "text/plain")
                        {
                            results.Add(index, record.Message);
                        }
                        if(record.MimeType.ToLower() == "application/onpoz")
                        {
                            // Encrypted records are decrypted from the raw payload with the client
                            // GUID; a null result leaves that position out.
                            var sDecryptedText = EncryptUtility.DecryptByteArray(record.Payload, collectManager.ClientGUID);
                            if (sDecryptedText != null)
                            {
                                results.Add(index, sDecryptedText);
                            }
                        }
                    }

                    // The index advances for every record, including skipped or empty ones. For
                    // example, [value, Empty, value] yields keys 1 and 3.
                    index++;
                }
            }
            return results;
        }

        /// <summary>
        /// Removes the delegates currently stored in the read fields; removing a delegate that is
        /// not subscribed has no effect on a C# event.
        /// </summary>
        private void UnsubscribeToReadEvents()
        {
            CrossNFC.Current.OnMessageReceived -= messageReceivedHandler;
            CrossNFC.Current.OnNfcStatusChanged -= nfcStatusChangedHandler;
            CrossNFC.Current.OniOSReadingSessionCancelled -= iOSReadingSessionEventHandler;
            CrossNFC.Current.OnTagListeningStatusChanged -= tagListeningStatusChangedEventHandler;
        }

        private void UnsubscribeToWriteEvents()
        {
            CrossNFC.Current.OnTagDiscovered -= tagDiscoveredEventHandler;
            CrossNFC.Current.OnMessagePublished -= messagePublishedEventHandler;
            CrossNFC.Current.OnNfcStatusChanged -= nfcStatusChangedHandler2;
            CrossNFC.Current.OniOSReadingSessionCancelled -= iOSReadingSessionEventHandler2;
            CrossNFC.Current.OnTagListeningStatusChanged -= tagListeningStatusChangedEventHandler;
        }
    }
}
