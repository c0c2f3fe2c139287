/*
 * Builds the form control for one attribute of the current feature and appends it to
 * m_AttributesListView. The control type depends on the attribute's format and on its definition
 * flags: domains, choice lists, multi-line, barcode and metadata kind. Each control is bound to
 * its AttributeItem, mostly one way from control to attribute, so the initial value is copied into
 * the control by hand. Several controls send their change events to OnAttributeValueChanged, which
 * asks the view model to recheck changes and then refreshes which attributes are shown. A sound
 * attribute that already holds a file name gets its control filled later on the main thread
 * through ActionPlaySoundAsync.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using DotSpatial.Projections;

using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Services;


using Plugin.SimpleAudioPlayer;



using Torvoza.Common.Project;
using Torvoza.Mobile.Library.FileAccess;
using Torvoza.Mobile.Application.EZCollector.CustomControls;
using Torvoza.Mobile.Application.EZCollector.DataModels;
using Torvoza.Mobile.Application.EZCollector.Interfaces;
using Torvoza.Mobile.Application.EZCollector.Projections;
using Torvoza.Mobile.Application.EZCollector.ViewModels;
using AppResources = Torvoza.Mobile.Application.EZCollector.Resources.Language;

using SkiaSharp;
using SkiaSharp.Views.Forms;
using Torvoza.Mobile.Application.EZCollector.IValueConverters;
using Torvoza.Mobile.Library.AudioRecorder;
using Torvoza.Common.Dictionary;
using Torvoza.Mobile.Library.GNSSDriver;
using GeoJSON.Net.Geometry;

namespace Torvoza.Mobile.Application.EZCollector.Views.Collect
{
    public partial class CollectPage : ContentPage, IJavaSriptCommand, ICollectorNavigation, ICollectorAlertMessage, ICollectorActionSheet
    {

        #region private methods

        /// <summary>
        /// The order of the branches sets priority: any domain or choice list wins over the plain
        /// format controls, so a Double with a domain becomes a picker, not a numeric entry.
        /// isVisible is written both to the control and to the attribute item, so the two stay in
        /// step. If the format matches no branch, no control is added, but the item's visibility is
        /// still set at the end.
        /// </summary>
        private void AddAttributeView(AttributeItem currentAttribute, bool isVisible = true)
        { 
            // The domain only counts when it has at least one entry; a null or empty domain falls
            // through to the ordinary numeric entry further down.
            bool isDoubleWithDomain = currentAttribute.AttrDef.Format == AttributeFormat.Double && currentAttribute.AttrDef.Double.DataDomain != null && currentAttribute.AttrDef.Double.DataDomain.Count > 0;

            bool isTextWithDataDomain = currentAttribute.AttrDef.Format == AttributeFormat.Text && currentAttribute.AttrDef.Text.DataDomain != null && currentAttribute.AttrDef.Text.DataDomain.Count > 0;

            // A text attribute may have both a data domain and an external choice list. The checks
            // below pick the segmented control first (domain plus Boolean flag), then the external
            // choice list, then the plain domain.
            bool isTextWithExternalChoiceList = currentAttribute.AttrDef.Format == AttributeFormat.Text && currentAttribute.AttrDef.Text.ExternalChoiceList != null && currentAttribute.AttrDef.Text.ExternalChoiceList.Count > 0;

            // The info text is empty when the description is not valid or holds no data, so
            // controls never receive null.
            var infoMessage = currentAttribute.AttrDef.Description.IsValid() ? currentAttribute.AttrDef.Description.Data ?? "" : "";

            View attributeContainer = null;

            if (isDoubleWithDomain || isTextWithDataDomain || isTextWithExternalChoiceList)
            {
                // A Boolean text attribute with a domain is shown as segments built from the
                // domain values. This happens even if an external choice list also exists.
                if (isTextWithDataDomain && currentAttribute.AttrDef.Text.Boolean)
                {
                    attributeContainer = new CustomFormSegmentedControl
                    {
                        Title = currentAttribute.AttrDef.Name,
                        IsEnabled = !m_Model.CurrentFeature.ReadOnly && !currentAttribute.AttrDef.ReadOnly,
                        InfoMessage = infoMessage
                    };
                    ((CustomFormSegmentedControl)attributeContainer).ItemsSource = currentAttribute.AttrDef.Text.DataDomain.ToList();
                    // The binding only flows from control to attribute, so the next line copies
                    // the stored value into the control by hand.
                    attributeContainer.SetBinding(CustomFormSegmentedControl.SelectedTextProperty, new Binding("AttributeValue", mode: BindingMode.OneWayToSource));
                    ((CustomFormSegmentedControl)attributeContainer).SelectedText = (string)currentAttribute.AttributeValue;
                    ((CustomFormSegmentedControl)attributeContainer).SelectedTextChanged += (object sender, EventArgs e) =>
                    {
                        // Picking a segment refreshes change tracking and the visible attributes,
                        // then leaves the page through NavigateBack.
                        OnAttributeValueChanged();
                        ((ICollectorNavigation)this).NavigateBack();
                    };
                }
                else
                {
                    // NullPermitted from the definition is passed to the picker's constructor.
                    attributeContainer = new CustomFormPicker(
                        currentAttribute.AttrDef.NullPermitted)
                    {
                        Title = currentAttribute.AttrDef.Name,
                        IsEnabled = !m_Model.CurrentFeature.ReadOnly && !currentAttribute.AttrDef.ReadOnly,
                        InfoMessage = infoMessage
                    };

                    // Holds the list entry that matches the stored value, if any. It is used only
                    // to decide whether the picker title must show the raw value.
                    object selectedItem = null;

                    if (isDoubleWithDomain)
                    {
                        // Double domain values are turned into strings with the definition's
                        // Decimals as converter parameter. The selected item goes through the same
                        // conversion in both directions.
                        attributeContainer.SetBinding(CustomFormPicker.ItemsSourceProperty, new Binding("DataDomain", BindingMode.OneWay, converter: new ConverterFloatNumericListToStringList(), converterParameter: currentAttribute.AttrDef.Double.Decimals));
                        attributeContainer.SetBinding(CustomFormPicker.SelectedItemProperty, new Binding("AttributeValue", BindingMode.TwoWay, converter: new ConverterFloatNumericToString(), converterParameter: currentAttribute.AttrDef.Double.Decimals));

                        // Both sides are rounded to Decimals before comparing. Example: with
                        // Decimals 2, a stored 1.004 matches the domain entry 1.0, since both
                        // round to 1.00. The casts unbox, so domain entries and the value must be
                        // boxed doubles.
                        selectedItem = currentAttribute.DataDomain.FirstOrDefault(x => currentAttribute.AttributeValue != null && Math.Round((double)x, currentAttribute.AttrDef.Double.Decimals) == Math.Round((double)currentAttribute.AttributeValue, currentAttribute.AttrDef.Double.Decimals));
                    }
                    else if (isTextWithExternalChoiceList)
                    {
                        // The picker lists choice objects and shows each one's Label property.
                        attributeContainer.SetBinding(CustomFormPicker.ItemsSourceProperty, new Binding("AttrDef.Text.ExternalChoiceList", mode: BindingMode.Default));
                        ((CustomFormPicker)attributeContainer).PropertyToDisplay = "Label";

                        // The converter gets the whole choice list as parameter, so it can map
                        // between the stored value and a choice item.
                        attributeContainer.SetBinding(CustomFormPicker.SelectedItemProperty, new Binding("AttributeValue", BindingMode.TwoWay, converter: new ConverterValueToChoiceItem(), converterParameter: currentAttribute.AttrDef.Text.ExternalChoiceList));

                        // The stored value matches a choice by its Value field, not by its Label.
                        selectedItem = currentAttribute.AttrDef.Text.ExternalChoiceList.FirstOrDefault(x => x.Value == (string)currentAttribute.AttributeValue);
                    }
                    else
                    {
                        // A plain text domain binds the item's DataDomain directly and binds the
                        // selection two ways without a converter.
                        attributeContainer.SetBinding(CustomFormPicker.ItemsSourceProperty, nameof(currentAttribute.DataDomain), BindingMode.Default);
                        attributeContainer.SetBinding(CustomFormPicker.SelectedItemProperty, "AttributeValue", BindingMode.TwoWay);

                        selectedItem = currentAttribute.DataDomain.FirstOrDefault(x => (string)x == (string)currentAttribute.AttributeValue);
                    }

                    // When the stored value is not among the items, the picker title shows it so
                    // it is not hidden. Example: stored "Oak" with domain ["Pine", "Birch"] gives
                    // PickerTitle "Oak".
                    if(selectedItem == null && currentAttribute.AttributeValue != null)
                    {
                        ((CustomFormPicker)attributeContainer).PickerTitle = currentAttribute.AttributeValue.ToString();
                    }

                    ((CustomFormPicker)attributeContainer).SelectedIndexChanged += (object sender, EventArgs e) =>
                    {
                        // Every selection change reruns change tracking and the list refresh.
                        OnAttributeValueChanged();
                    };
                }

                // Both picker paths set their bindings first; they resolve once the attribute item
                // becomes the context here.
                attributeContainer.BindingContext = currentAttribute;
            }
            else if (currentAttribute.AttrDef.Format == AttributeFormat.Double)
            {
                // The format string is built from Decimals. Example: Decimals 2 gives "{0:F2}", so
                // 3.14159 shows as "3.14". A null value gives empty text.
                string value = currentAttribute.AttributeValue != null ? string.Format("{0:F" + currentAttribute.AttrDef.Double.Decimals + "}", currentAttribute.AttributeValue) : "";

                attributeContainer = new CustomFormNumericEntry()
                {
                    Title = currentAttribute.AttrDef.Name,
                    WarningMessage = currentAttribute.InvalidityMessage,
                    NbDecimals = currentAttribute.AttrDef.Double.Decimals,
                    Text = value,
                    AutoTrimTrailingZeros = false,
                    IsEnabled = !m_Model.CurrentFeature.ReadOnly && !currentAttribute.AttrDef.ReadOnly,
                    InfoMessage = infoMessage
                };

                // The entry writes back to AttributeValue through the converter, with no
                // parameter. The attribute never pushes into the text, which is why the text was
                // set above.
                attributeContainer.SetBinding(CustomFormNumericEntry.TextProperty, new Binding("AttributeValue", BindingMode.OneWayToSource, converter: new ConverterFloatNumericToString()));
                attributeContainer.BindingContext = currentAttribute;

                ((CustomFormNumericEntry)attributeContainer).TextChanged += EditAttribute_EditAttributeNumberTextChanged;
                ((CustomFormNumericEntry)attributeContainer).TextUnfocused += EditAttribute_EditAttributeNumberUnfocused;
                ((CustomFormNumericEntry)attributeContainer).TextCompleted += (object sender, EventArgs e) =>
                {
                    CustomFormNumericEntry textEntry = (CustomFormNumericEntry)sender;
                };
            }
            else if (currentAttribute.AttrDef.Format == AttributeFormat.Text)
            {
                // MultiLines selects a multi-line editor; otherwise a single-line entry is used.
                if (currentAttribute.AttrDef.Text.MultiLines)
                {
                    attributeContainer = new CustomFormEditor
                    {
                        Title = currentAttribute.AttrDef.Name,
                        WarningMessage = currentAttribute.InvalidityMessage,
                        Text = currentAttribute.AttributeValue is string s ? s ?? "" : "",
                        IsEnabled = !m_Model.CurrentFeature.ReadOnly && !currentAttribute.AttrDef.ReadOnly,
                        InfoMessage = infoMessage
                    };

                    attributeContainer.SetBinding(CustomFormEditor.TextProperty, new Binding("AttributeValue", BindingMode.OneWayToSource));
                    attributeContainer.BindingContext = currentAttribute;

                    ((CustomFormEditor)attributeContainer).TextChanged += EditAttribute_TextChanged;
                    ((CustomFormEditor)attributeContainer).TextCompleted += EditAttribute_EditAttributeEditorUnfocused;
                }
                else
                {
                    // The Barcode flag only changes the entry type. The action button handler
                    // below is attached for both types.
                    CustomTextEntryTypeEnum type = CustomTextEntryTypeEnum.Standard;

                    if (currentAttribute.AttrDef.Text.Barcode)
                    {
                        type = CustomTextEntryTypeEnum.Barcode;
                    }

                    attributeContainer = new CustomFormTextEntry(type)
                    {
                        Title = currentAttribute.AttrDef.Name,
                        WarningMessage = currentAttribute.InvalidityMessage,
                        Text = currentAttribute.AttributeValue as string ?? "",
                        IsEnabled = !m_Model.CurrentFeature.ReadOnly && !currentAttribute.AttrDef.ReadOnly,
                        InfoMessage = infoMessage
                    };

                    ((CustomFormTextEntry)attributeContainer).ActionButtonClicked += EditAttributeBarcode_Clicked; // the barcode scanner

                    attributeContainer.BindingContext = currentAttribute;

                    // One-way to source, like the other editors: the initial Text assigned above
                    // is the only way the stored value reaches the control.
                    attributeContainer.SetBinding(CustomFormTextEntry.TextProperty, new Binding("AttributeValue", BindingMode.OneWayToSource));

                    ((CustomFormTextEntry)attributeContainer).TextChanged += EditAttribute_TextChanged;
                    ((CustomFormTextEntry)attributeContainer).TextUnfocused += EditAttribute_Unfocused;
                    ((CustomFormTextEntry)attributeContainer).TextCompleted += (object sender, EventArgs e) =>
                    {
                        CustomFormTextEntry textEntry = (CustomFormTextEntry)sender;
                    };
                }
            }
            else if (currentAttribute.AttrDef.Format == AttributeFormat.Bool)
            {
                // IsTrue stays null, which means neither state is selected, unless the stored
                // value is a boxed bool. Null and values of other types both leave it null.
                bool? isTrue = null;
                var value = currentAttribute.AttributeValue;
                if (value is bool isT)
                {
                    isTrue = isT;
                }

                attributeContainer = new CustomFormBooleanSegmentedControl()
                {
                    Title = currentAttribute.AttrDef.Name,
                    WarningMessage = currentAttribute.InvalidityMessage,
                    IsTrue = isTrue,
                    IsEnabled = !m_Model.CurrentFeature.ReadOnly && !currentAttribute.AttrDef.ReadOnly,
                    InfoMessage = infoMessage
                };

                attributeContainer.SetBinding(CustomFormBooleanSegmentedControl.IsTrueProperty, new Binding("AttributeValue", BindingMode.OneWayToSource));
                attributeContainer.BindingContext = currentAttribute;

                ((CustomFormBooleanSegmentedControl)attributeContainer).Toggled += EditAttribute_SelectedChanged;
            }
            else if (currentAttribute.AttrDef.Format == AttributeFormat.Date)
            {
                // Today is used as the default only when the value is empty, the definition asks
                // for it, and the feature is being created. Existing features keep empty dates
                // empty. The default is written into the attribute itself before the control is
                // built.
                if (currentAttribute.AttributeValue == null && currentAttribute.AttrDef.Date.UseCurrentAsDefault && m_Model.CurrentFeature.IsBeingCreated)
                {
                    // Date drops the time part of the local current time.
                    currentAttribute.AttributeValue = DateTime.Now.Date;
                }

                // Only a boxed DateTime is shown; any other value gives an empty date picker.
                attributeContainer = new CustomFormDatePicker(currentAttribute.AttrDef.NullPermitted)
                {
                    Title = currentAttribute.AttrDef.Name,
                    WarningMessage = currentAttribute.InvalidityMessage,
                    Date = currentAttribute.AttributeValue is DateTime d ? d : (DateTime?)null,
                    IsEnabled = !m_Model.CurrentFeature.ReadOnly && !currentAttribute.AttrDef.ReadOnly,
                    InfoMessage = infoMessage
                };

                attributeContainer.SetBinding(CustomFormDatePicker.DateProperty, new Binding("AttributeValue", BindingMode.OneWayToSource));
                attributeContainer.BindingContext = currentAttribute;

                ((CustomFormDatePicker)attributeContainer).DateSelected += EditAttribute_DateChanged;
            }
            else if (currentAttribute.AttrDef.Format == AttributeFormat.Time)
            {
                // Same defaulting rule as dates: only for an empty value on a feature being
                // created, using the local time of day.
                if (currentAttribute.AttributeValue == null && currentAttribute.AttrDef.Time.UseCurrentAsDefault && m_Model.CurrentFeature.IsBeingCreated)
                {
                    currentAttribute.AttributeValue = DateTime.Now.TimeOfDay;
                }

                // Only a boxed TimeSpan is shown; any other stored value leaves the picker empty.
                attributeContainer = new CustomFormTimePicker(currentAttribute.AttrDef.NullPermitted)
                {
                    Title = currentAttribute.AttrDef.Name,
                    WarningMessage = currentAttribute.InvalidityMessage,
                    Time = currentAttribute.AttributeValue is TimeSpan ts ? ts : (TimeSpan?)null,
                    IsEnabled = !m_Model.CurrentFeature.ReadOnly && !currentAttribute.AttrDef.ReadOnly,
                    InfoMessage = infoMessage
                };

                attributeContainer.SetBinding(CustomFormTimePicker.TimeProperty, new Binding("AttributeValue", BindingMode.OneWayToSource));
                attributeContainer.BindingContext = currentAttribute;

                ((CustomFormTimePicker)attributeContainer).TimeChanged += EditAttribute_TimeChanged;
            }
            else if (currentAttribute.AttrDef.Format == AttributeFormat.Picture)
            {
                // The photo control is enabled only from the feature's read-only flag; the
                // attribute's own ReadOnly flag is not consulted here, unlike the editable
                // controls above. Each action button carries the container as its
                // CommandParameter.
                attributeContainer = new CustomFormPhotoImage(currentAttribute)
                {
                    Title = currentAttribute.AttrDef.Name,
                    WarningMessage = currentAttribute.InvalidityMessage,
                    IsEnabled = !m_Model.CurrentFeature.ReadOnly,
                    InfoMessage = infoMessage
                };

                ((CustomFormPhotoImage)attributeContainer).ActionTakePhoto.CommandParameter = attributeContainer;
                ((CustomFormPhotoImage)attributeContainer).ActionTakePhoto.Clicked += ActionTakePhoto_Clicked;
                ((CustomFormPhotoImage)attributeContainer).ActionFromCameraRoll.CommandParameter = attributeContainer;
                ((CustomFormPhotoImage)attributeContainer).ActionFromCameraRoll.Clicked += ActionFromCameraRoll_Clicked;
                ((CustomFormPhotoImage)attributeContainer).ActionDeletePhoto.CommandParameter = attributeContainer;
                ((CustomFormPhotoImage)attributeContainer).ActionDeletePhoto.Clicked += ActionDeletePhoto_Clicked;

                // Only a string value is treated as an image file name. The thumbnail is loaded
                // with the video flag false, before the binding context is set.
                if (currentAttribute.AttributeValue != null)
                {
                    if (currentAttribute.AttributeValue is string imageName)
                    {
                        UpdateImageInContainer((CustomFormImage)attributeContainer, imageName, false);
                    }
                }

                // Set bindings last for thumnail display
                attributeContainer.BindingContext = currentAttribute;

                // The saving indicator follows the attribute item's IsBusy property.
                attributeContainer.SetBinding(CustomFormImage.IsSavingProperty, "IsBusy", BindingMode.Default);

                ((CustomFormPhotoImage)attributeContainer).Tapped += PictureAttribute_Tapped;
                ((CustomFormPhotoImage)attributeContainer).ImageSourceChanged += EditAttribute_ImageChanged;

                m_Model?.CheckIfAnyAttributeHasChanged();
            }
            else if (currentAttribute.AttrDef.Format == AttributeFormat.Video)
            {
                // Same layout as the photo branch, with video actions. The thumbnail is loaded
                // with the video flag set to true.
                attributeContainer = new CustomFormVideo(currentAttribute)
                {
                    Title = currentAttribute.AttrDef.Name,
                    WarningMessage = currentAttribute.InvalidityMessage,
                    IsEnabled = !m_Model.CurrentFeature.ReadOnly,
                    InfoMessage = infoMessage
                };

                ((CustomFormVideo)attributeContainer).ActionTakeVideo.CommandParameter = attributeContainer;
                ((CustomFormVideo)attributeContainer).ActionTakeVideo.Clicked += ActionTakeVideo_Clicked;
                ((CustomFormVideo)attributeContainer).ActionFromVideoLibrary.CommandParameter = attributeContainer;
                ((CustomFormVideo)attributeContainer).ActionFromVideoLibrary.Clicked += ActionFromVideoLibrary_Clicked;
                ((CustomFormVideo)attributeContainer).ActionDeleteVideo.CommandParameter = attributeContainer;
                ((CustomFormVideo)attributeContainer).ActionDeleteVideo.Clicked += ActionDeleteVideo_Clicked;

                if (currentAttribute.AttributeValue != null)
                {
                    if (currentAttribute.AttributeValue is string videoName)
                    {
                        UpdateImageInContainer((CustomFormImage)attributeContainer, videoName, true);
                    }
                }

                // Set bindings last for thumnail display
                attributeContainer.BindingContext = currentAttribute;

                attributeContainer.SetBinding(CustomFormImage.IsSavingProperty, "IsBusy", BindingMode.Default);

                ((CustomFormVideo)attributeContainer).Tapped += VideoAttribute_Tapped;
                ((CustomFormVideo)attributeContainer).ImageSourceChanged += EditAttribute_ImageChanged;

                m_Model?.CheckIfAnyAttributeHasChanged();
            }
            else if (currentAttribute.AttrDef.Format == AttributeFormat.Sound)
            {
                // Unlike the photo and video controls, the audio control is not given the
                // attribute item in its constructor; it gets it only through BindingContext below.
                attributeContainer = new CustomFormAudio()
                {
                    Title = currentAttribute.AttrDef.Name,
                    WarningMessage = currentAttribute.InvalidityMessage,
                    IsEnabled = !m_Model.CurrentFeature.ReadOnly,
                    InfoMessage = infoMessage
                };

                ((CustomFormAudio)attributeContainer).StartRecordingTapped += ActionRecordAudio_Clicked;
                ((CustomFormAudio)attributeContainer).StopRecordingTapped += ActionStopRecord_Clicked;
                ((CustomFormAudio)attributeContainer).GetRecordingTapped += ActionFromAudioLibrary_Clicked;
                ((CustomFormAudio)attributeContainer).DeleteRecordingTapped += ActionDeleteAudio_Clicked;
                ((CustomFormAudio)attributeContainer).DownloadRecordingTapped += CollectPage_DownloadRecordingTapped;
                ((CustomFormAudio)attributeContainer).StartPlayerTapped += CollectPage_StartPlayerTapped;

                // An existing recording is only loaded when the stored value is a non-null string
                // file name.
                if (currentAttribute.AttributeValue != null)
                {
                    var value = currentAttribute.AttributeValue;
                    if (value is string attrValue)
                    {
                        // The task is not awaited, so AddAttributeView returns and the form
                        // finishes building before the sound control receives its file.
                        // ActionPlaySoundAsync moves the update to the main thread.
                        var task = Task.Run(async () =>
                        {
                            await ActionPlaySoundAsync(attributeContainer, attrValue);
                        });
                    }
                }

                // The source-change handler is attached after the context is set.
                attributeContainer.BindingContext = currentAttribute;
                ((CustomFormAudio)attributeContainer).SoundSourceChanged += EditAttribute_AudioChanged;

                m_Model?.CheckIfAnyAttributeHasChanged();
            }
            else if (currentAttribute.AttrDef.Format == AttributeFormat.Metadata)
            {
                // Antenna height is held in metres. It is shown and typed in feet when the project
                // unit is Imperial or USSurvey, and in metres otherwise.
                if (currentAttribute.AttrDef.Metadata.Info == MetadataInfo.AntennaHeightM)
                {
                    bool isUsingImperialUnit = Manager.MySelectedProject.ProjectParameters.Presentation.MeasureUnit == MeasureUnitDefinition.Imperial || Manager.MySelectedProject.ProjectParameters.Presentation.MeasureUnit == MeasureUnitDefinition.USSurvey;

                    var strValue = "";
                    var value = currentAttribute.AttributeValue;
                    if (value is double dValue)
                    {
                        // Shown with two decimals. Example in feet: 1.5 m / 0.3048 = 4.921… gives
                        // "4.92". A value that is not a double shows as empty text.
                        strValue = String.Format("{0:F" + 2 + "}", isUsingImperialUnit ? dValue / 0.3048 : dValue);
                    }

                    attributeContainer = new CustomFormNumericEntry()
                    {
                        Title = currentAttribute.AttrDef.Name + (isUsingImperialUnit ? " (ft)" : " (m)"),
                        Text = strValue,
                        WarningMessage = currentAttribute.InvalidityMessage,
                        NbDecimals = 3,
                        AutoTrimTrailingZeros = false,
                        InfoMessage = infoMessage
                    };

                    // This entry sets no IsEnabled from the read-only flags. Enabling is bound
                    // below to AttributeValue through ConverterIsNotNullToBool.
                    attributeContainer.BindingContext = currentAttribute;
                    if (isUsingImperialUnit)
                    {
                        // The write-back converter follows the same unit choice as the title, so
                        // typed text is passed through the feet converter or the metres converter.
                        attributeContainer.SetBinding(CustomFormNumericEntry.TextProperty, new Binding("AttributeValue", BindingMode.OneWayToSource, converter: new ConverterFloatNumericMetersToFeetString2()));
                    }
                    else
                    {
                        attributeContainer.SetBinding(CustomFormNumericEntry.TextProperty, new Binding("AttributeValue", BindingMode.OneWayToSource, converter: new ConverterFloatNumericToString2()));
                    }
                    // Enabling follows the attribute value, one way, through the converter.
                    attributeContainer.SetBinding(CustomFormNumericEntry.IsEnabledProperty, new Binding("AttributeValue", BindingMode.OneWay, converter: new ConverterIsNotNullToBool()));

                    ((CustomFormNumericEntry)attributeContainer).TextChanged += OnAttributeValueChanged;
                    ((CustomFormNumericEntry)attributeContainer).TextCompleted += OnAttributeValueChanged;

                }
                else if (currentAttribute.AttrDef.Metadata.Info == MetadataInfo.Unknown)
                {
                    // Unknown metadata shows a fixed localized message. The attribute value is not
                    // bound.
                    attributeContainer = new CustomFormEntryReadOnly
                    {
                        Title = currentAttribute.AttrDef.Name,
                        Text = AppResources.Collecting_Attribute_Unknown_Msg
                    };
                    
                    attributeContainer.BindingContext = currentAttribute;
                }
                else
                {
                    var measureUnit = Manager.MySelectedProject.ProjectParameters.Presentation.MeasureUnit;
                    var geodeticUnit = Manager.MySelectedProject.ProjectParameters.Presentation.MeasureUnit;

                    // Coordinate decimals depend on this: 8 for a geographic mapping, 3 for a
                    // projected one.
                    bool isGeo = ProjectionManager.Singleton().CurrentMappingIsGeo;

                    IValueConverter converter = null;
                    object converterp = null;

                    // Each metadata kind picks a display converter and its parameter. Kinds not
                    // listed leave the converter null, so the binding shows the value unconverted.
                    switch (currentAttribute.AttrDef.Metadata.Info)
                    {
                        case MetadataInfo.OffsetDistance:
                        case MetadataInfo.HorizontalAccuracy:
                        case MetadataInfo.Length:
                        case MetadataInfo.StdDevHgt:
                        case MetadataInfo.StdDevLat:
                        case MetadataInfo.StdDevLon:
                            // Lengths and standard deviations are formatted with the project's
                            // measure unit as parameter.
                            converter = new LengthFormattedConverter();
                            converterp = Manager.MySelectedProject.ProjectParameters.Presentation.MeasureUnit;
                            break;
                        case MetadataInfo.Area:
                            // Areas use the project's area unit rather than the measure unit.
                            converter = new AreaWithUnitConverter();
                            converterp = Manager.MySelectedProject.ProjectParameters.Presentation.AreaUnit;
                            break;
                        case MetadataInfo.SatCount:
                        case MetadataInfo.VerticesCount:
                            // Counts use an integer converter with no parameter.
                            converter = new ConverterIntegerNumericToString();
                            break;
                        case MetadataInfo.Duration:
                            // Durations are given 0 as parameter.
                            converter = new ConverterFloatSecondsToString();
                            converterp = 0;
                            break;
                        case MetadataInfo.PDOP:
                        case MetadataInfo.HDOP:
                            // Dilution of precision values are shown with 1 decimal.
                            converter = new ConverterFloatNumericToString();
                            converterp = 1;
                            break;
                        case MetadataInfo.LastChangedDateTime:
                        case MetadataInfo.CreatedDateTime:
                        case MetadataInfo.StartDateTime:
                        case MetadataInfo.NFCWriteDateTime:
                            // These timestamps go through a converter from a UTC string to a local
                            // date-time string; the two cases below do the same for the date part
                            // alone and the time part alone.
                            converter = new ConverterUTCStringToLocalDateTimeString();
                            break;
                        case MetadataInfo.LastChangedDate:
                        case MetadataInfo.CreatedDate:
                            converter = new ConverterUTCStringToLocalDateString();
                            break;
                        case MetadataInfo.LastChangedTime:
                        case MetadataInfo.CreatedTime:
                            converter = new ConverterUTCStringToLocalTimeString();
                            break;
                        case MetadataInfo.SolutionType:
                            converter = new ConverterSolutionType();
                            break;
                        case MetadataInfo.Source:
                            converter = new ConverterPositionSource();
                            break;
                        case MetadataInfo.GeoidUndulation:
                        case MetadataInfo.EllipsoidHeight:
                        case MetadataInfo.MSLHeight:
                        case MetadataInfo.OffsetBearing:
                            converter = new ConverterFloatNumericToString();
                            // Heights and the offset bearing are shown with 3 decimals.
                            converterp = 3;
                            break;
                        case MetadataInfo.LatY:
                        case MetadataInfo.LonX:
                            converter = new ConverterFloatNumericToString();
                            // Example: a latitude of 46.123456789 shows 8 decimals when the
                            // mapping is geographic; a projected coordinate shows 3.
                            converterp = isGeo ? 8 : 3;
                            break;
                        default:
                            break;
                    }

                    attributeContainer = new CustomFormEntryReadOnly
                    {
                        Title = currentAttribute.AttrDef.Name,
                        WarningMessage = currentAttribute.InvalidityMessage,
                        InfoMessage = infoMessage
                    };

                    attributeContainer.BindingContext = currentAttribute;

                    // Read-only display: the value flows from attribute to control only.
                    // Afterwards the entry is marked CHANGED when the view model reports this
                    // attribute as changed, and UNCHANGED otherwise or when there is no model.
                    attributeContainer.SetBinding(CustomFormEntryReadOnly.TextProperty, new Binding("AttributeValue", BindingMode.OneWay, converter, converterp));

                    ((CustomFormEntryAbstract)attributeContainer).Status = m_Model != null && m_Model.CheckIfAttributeChanged(currentAttribute.Id) ? CustomFormEntryAbstract.EntryStatusEnum.CHANGED : CustomFormEntryAbstract.EntryStatusEnum.UNCHANGED;
                }
            }
            else if(currentAttribute.AttrDef.Format == AttributeFormat.Unknown)
            {
                // An unknown format shows the same fixed message as unknown metadata.
                attributeContainer = new CustomFormEntryReadOnly
                {
                    Title = currentAttribute.AttrDef.Name,
                    Text = AppResources.Collecting_Attribute_Unknown_Msg
                };

                attributeContainer.BindingContext = currentAttribute;
            }

            // The container is null only when the format matched none of the branches above.
            if (attributeContainer != null)
            {
                // ClassId holds the attribute's Id as text, linking the view back to its
                // attribute.
                attributeContainer.ClassId = currentAttribute.Id.ToString();
                attributeContainer.IsVisible = isVisible;
                m_AttributesListView.Children.Add(attributeContainer);
            }

            // Runs even when no control was added, so the item's visibility always matches the
            // request.
            currentAttribute.IsVisible = isVisible;
        }

        #endregion
    
        /// <summary>
        /// An attribute value changed in the form: the view model checks what changed, and the form shows the attributes its conditions now allow.
        /// </summary>
        private void OnAttributeValueChanged()
        {
            // With no view model, only the list refresh runs.
            m_Model?.CheckIfAnyAttributeHasChanged();
            UpdateAttributeList();
        }

        /// <summary>
        /// EventHandler-shaped overload, so control events can be subscribed directly.
        /// </summary>
        private void OnAttributeValueChanged(object sender, EventArgs e)
        {
            OnAttributeValueChanged();
        }

        /// <summary>
        /// Gives the sound control of an attribute its recorded file (on the main thread).
        /// </summary>
        private Task ActionPlaySoundAsync(object container, string fileName)
        {
            // Nothing is scheduled unless the container is a form entry and the file name is
            // non-empty. In that case a completed task is returned.
            if (container is CustomFormEntryAbstract attributeContainer && !string.IsNullOrEmpty(fileName))
                return Device.InvokeOnMainThreadAsync(() => UpdateSoundControl(attributeContainer, fileName));
            return Task.CompletedTask;
        }
    }
}
