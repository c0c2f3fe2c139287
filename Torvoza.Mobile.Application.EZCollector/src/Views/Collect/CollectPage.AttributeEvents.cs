/*
 * Handles the events of the attribute edit controls on the collect page. Each change handler casts
 * the sender to its control type and hands it to CheckAttributeContainerStatus, passing false for
 * keystroke-level changes and true for unfocus, pick and media changes. A barcode entry's click
 * opens a ZXing scanner and writes the scanned text into that entry, using the scanner's own UI on
 * most platforms and a modal scanner page with a cancel button on UWP. The file also loads a
 * recorded sound into an audio control, gives small helpers for feature class symbols and defines
 * a converter that turns empty text into a boolean.
 */
using Torvoza.Common.Dictionary;
using Torvoza.Common.Project;
using Torvoza.Mobile.Application.EZCollector.CustomControls;
using Torvoza.Mobile.Application.EZCollector.DataManagement;
using Torvoza.Mobile.Application.EZCollector.DataModels;
using Torvoza.Mobile.Application.EZCollector.Interfaces;
using Torvoza.Mobile.Library.FileAccess;
using FFImageLoading.Forms;
using FFImageLoading.Svg.Forms;
using Newtonsoft.Json;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Pages;
using SkiaSharp;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZXing.Net.Mobile.Forms;
using AttributeItem = Torvoza.Mobile.Application.EZCollector.DataModels.AttributeItem;
using ZXing;
using SkiaSharp.Extended.Svg;

namespace Torvoza.Mobile.Application.EZCollector.Views.Collect
{
    public partial class CollectPage : ContentPage, IJavaSriptCommand, ICollectorNavigation, ICollectorAlertMessage
        , ICollectorActionSheet
    {
        #region CodeBehind control management
        private string scannedBarcode = "";

        private void EditAttribute_TextChanged(object sender, EventArgs e)
        {
            // The direct cast throws InvalidCastException if this handler is wired to a control
            // not derived from CustomFormEntryAbstract.
            var thisEntry = (CustomFormEntryAbstract)sender; // a text entry or an editor
            // Passes false while text is still changing; the unfocus handler passes true for the
            // same entry.
            this.CheckAttributeContainerStatus(thisEntry, false);
        }

        private void EditAttribute_Unfocused(object sender_, EventArgs e)
        {
            // This cast is narrower than the one in EditAttribute_TextChanged, so only
            // CustomFormTextEntry controls may use this handler.
            var thisEntry = (CustomFormTextEntry)sender_;
            this.CheckAttributeContainerStatus(thisEntry, true);
        }

        private async void EditAttributeBarcode_Clicked(object sender, EventArgs e)
        {
            var thisEntry = (CustomFormTextEntry)sender;
            // Clicks on entries of any other type do nothing.
            if (thisEntry.CustomTextEntryType == CustomTextEntryTypeEnum.Barcode)
            {
                // On UWP a scanner page is pushed by hand so that a cancel button can be overlaid;
                // other platforms use MobileBarcodeScanner's own scan UI.
                if (Device.RuntimePlatform != "UWP")
                {
                    var scanner = new ZXing.Mobile.MobileBarcodeScanner();

                    // A null result, such as from a cancelled scan, leaves the entry's text
                    // unchanged.
                    var barCodeRes = await scanner.Scan();
                    if (barCodeRes != null)
                        thisEntry.Text = barCodeRes.Text;
                }
                else
                {
                    ZXingDefaultOverlay overlay = new ZXingDefaultOverlay();
                    Button btnCanceButton = new Button()
                    {
                        HorizontalOptions = LayoutOptions.Start,
                        VerticalOptions = LayoutOptions.End,
                        Text = EZCollector.Resources.Language.Alert_GenericCancel,
                        TextColor = Xamarin.Forms.Color.White,
                        FontSize = 20,
                        BackgroundColor = Xamarin.Forms.Color.Transparent
                    };
                    // The cancel button only closes the modal scanner page, so the entry keeps its
                    // current text.
                    btnCanceButton.Clicked += async (sender2, e2) =>
                     {
                         await Navigation.PopModalAsync();
                     };

                    // Places the cancel button in column 0, row 2 of the overlay grid.
                    overlay.Children.Add(btnCanceButton, 0, 2);
                    var scanPage = new ZXingScannerPage(null, overlay);
                    await Navigation.PushModalAsync(scanPage);

                    // The result handler is attached after the page is pushed. Scanning is stopped
                    // first so that later frames raise no further results, then navigation and the
                    // text update are run on the main thread.
                    scanPage.OnScanResult += ((result) =>
                    {
                        scanPage.IsScanning = false;
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            await Navigation.PopModalAsync();
                            thisEntry.Text = result.Text;
                        });
                    });
                }
            }
        }

        private void EditAttribute_EditAttributeNumberTextChanged(object sender, EventArgs e)
        {
            var numEntry = (CustomFormNumericEntry)sender;
            this.CheckAttributeContainerStatus(numEntry, false);
        }

        private void EditAttribute_EditAttributeNumberUnfocused(object sender, EventArgs e)
        {
            var numEntry = (CustomFormNumericEntry)sender;
            this.CheckAttributeContainerStatus(numEntry, true);
        }

        private void EditAttribute_EditAttributeNumberValueChanged(object sender, EventArgs e)
        {
            var numEntry = (CustomFormNumericEntry)sender;
            this.CheckAttributeContainerStatus(numEntry, false);
        }

        /// <summary>
        /// Only asks the model to recheck for changes, without a status check of the control;
        /// nothing happens when no model is set.
        /// </summary>
        private void EditAttribute_EditAttributeNumberCompleted(object sender, EventArgs e)
        {
            this.m_Model?.CheckIfAnyAttributeHasChanged();
        }

        private void EditAttribute_EditAttributeEditorTextChanged(object sender, EventArgs e)
        {
            var editEntry = (CustomFormEditor)sender;
            this.CheckAttributeContainerStatus(editEntry, false);
        }

        private void EditAttribute_EditAttributeEditorUnfocused(object sender, EventArgs e)
        {
            var editEntry = (CustomFormEditor)sender;
            this.CheckAttributeContainerStatus(editEntry, true);
        }

        private void EditAttribute_TimeChanged(object sender, EventArgs e)
        {
            var timeEntry = (CustomFormTimePicker)sender;
            this.CheckAttributeContainerStatus(timeEntry, true);
        }

        private void EditAttribute_DateChanged(object sender, EventArgs e)
        {
            var dateEntry = (CustomFormDatePicker)sender;
            this.CheckAttributeContainerStatus(dateEntry, true);
        }

        private void EditAttribute_SelectedChanged(object sender, EventArgs e)
        {
            var customBooleanSegmentedControl = (CustomFormBooleanSegmentedControl)sender;
            this.CheckAttributeContainerStatus(customBooleanSegmentedControl, true);
        }

        private void EditAttribute_PickerUnfocused(object sender, EventArgs e)
        {
            var picker = (CustomFormPicker)sender;
            // Clears the picker's title each time it loses focus, before its status is checked.
            picker.PickerTitle = string.Empty;
            this.CheckAttributeContainerStatus(picker, true);
        }

        private void EditAttribute_SelectedIndexChanged(object sender, EventArgs e)
        {
            var segmentedControl = (CustomFormSegmentedControl)sender;
            this.CheckAttributeContainerStatus(segmentedControl, true);
        }

        private void EditAttribute_ImageChanged(object sender, EventArgs e)
        {
            var imageEntry = (CustomFormImage)sender;
            this.CheckAttributeContainerStatus(imageEntry, true);
        }

        private void EditAttribute_ImageRemoved(object sender, EventArgs e)
        {
            var imageEntry = (CustomFormImage)sender;
            this.CheckAttributeContainerStatus(imageEntry, true);
        }

        private void EditAttribute_AudioChanged(object sender, EventArgs e)
        {
            var audioEntry = (CustomFormAudio)sender;
            this.CheckAttributeContainerStatus(audioEntry, true);
        }

        /// <summary>
        /// Calls Equals on item, so a null item throws NullReferenceException, while a null
        /// AttributeValue just gives false.
        /// </summary>
        private static bool IsCurrentAttributeValue(object item, AttributeItem currentAttribute)
        {
            return item.Equals(currentAttribute.AttributeValue);
        }

        private static bool IsCurrentAttributeChoice(ExternalChoiceItem item, AttributeItem currentAttribute)
        {
            // Compares the choice's Value, not the choice itself, with the attribute value; a null
            // Value throws.
            return item.Value.Equals(currentAttribute.AttributeValue);
        }
        #endregion


        #region Attributes Sound, etc - audio file
        /// <summary>
        /// The audio source is set only when the project's sound folder is found. The display name
        /// is then taken from the record time stored in the media file name, and it stays unchanged
        /// if that name or its timestamp cannot be parsed.
        /// </summary>
        private async Task UpdateSoundControl(CustomFormEntryAbstract attributeContainer, string attrValue)
        {
            var folderMgr = await Manager.FileMngr.GetAttributesFolder(this.Manager.MySelectedProject.ID, AttributeFileTypeEnum.Sound);
            if (folderMgr != null)
            {
                // Path.Combine returns attrValue alone if it is a rooted path, so the folder is
                // ignored in that case.
                string file = Path.Combine(folderMgr.Path, attrValue);
                ((CustomFormAudio)attributeContainer).SoundSource = file;
            }

            //Gets the attribute value - the audio sound that as just been recorded
            //Set the string recorded to the control "SoundName"
            int featureID; string featureGUID; int attributeID; string recordTime;
            if (FileMngr.GetInfoFromMediaFileName(attrValue, out featureID, out featureGUID, out attributeID, out recordTime))
            {
                var dt = SessionItem.GetTimeStamp(recordTime);
                // GetTimeStamp returns a nullable value, and only a parsed time replaces the shown
                // name, which is converted to local time.
                if (dt.HasValue)
                    ((CustomFormAudio)attributeContainer).SoundName = dt.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
            }
        }
        #endregion

        private static double GetFeatureClassSymbolHeight(RelativeLayout parent, int FCLabelHeight)
        {
            // Leaves room for the label under the symbol: a parent 120 high with a 20-high label
            // gives a symbol height of 100.
            return parent.Height - FCLabelHeight;
        }

        private static bool IsFeatureClassDefinition(FeatureClassDefinition x, FeatureDefinition FeatureClass)
        {
            // Matches a class definition to a feature by comparing its Id with the feature's
            // FeatureClassID.
            return x.Id == FeatureClass.FeatureClassID;
        }

        private Stream GetFeatureClassSymbolStream(FeatureDefinition FeatureClass, int FCButtonWidth)
        {
            // Renders the symbology as PNG bytes at the button width and wraps them in a new
            // MemoryStream that the caller must dispose.
            return new MemoryStream(GetSymbolAsPngBytes(FeatureClass.Symbology, FCButtonWidth));
        }
    }

    /// <summary>
    /// Returns true when the bound text is null or empty, for example to show a control only while
    /// a field is blank.
    /// </summary>
    public class IsEmptyTextToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A bound value that is not a string throws InvalidCastException.
            return string.IsNullOrEmpty((string)value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only one-way bindings are supported; binding back to the source throws.
            throw new NotSupportedException();
        }
    }
}
