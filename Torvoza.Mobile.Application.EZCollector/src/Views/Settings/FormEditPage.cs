/*
 * Builds a settings page that edits one feature definition's symbology, label attribute, GNSS
 * averaging and auto-vertex parameters, and writes the changes back when the user leaves. The
 * constructor snapshots the definition's starting values into the initial* fields, binds the
 * controls to a FormEditViewModel, and wires change handlers that compare an entry against its
 * snapshot and set its status to UNCHANGED, CHANGED or INVALID_AND_CHANGED. The back button runs
 * CheckChangesAndPop, which reads those statuses and the model, copies differing values into the
 * definition, saves and notifies if anything changed, then unhooks the model and pops the page.
 * Symbol previews are rebuilt as SVG by RefreshShapeDrawing when the model reports a new icon or
 * the marker size changes. NavigateTo opens the color and shape pickers the model asks for.
 */
using System;
using System.Linq;
using Torvoza.Common.Dictionary;
using Torvoza.Common.Project;
using Torvoza.Common.SVG;
using System.ComponentModel;
using System.Globalization;
using System.Threading.Tasks;
using Torvoza.Mobile.Application.EZCollector.CustomControls;
using Torvoza.Mobile.Application.EZCollector.DataManagement;
using Torvoza.Mobile.Application.EZCollector.Interfaces;
using Torvoza.Mobile.Application.EZCollector.Resources;
using Torvoza.Mobile.Application.EZCollector.ViewModels;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Collections.Generic;
using Xamarin.CommunityToolkit.Markup;
using FFImageLoading.Svg.Forms;
using static Xamarin.CommunityToolkit.Markup.GridRowsColumns;
using FFImageLoading.Forms;

namespace Torvoza.Mobile.Application.EZCollector.Views.Settings
{
    /// <summary>
    /// Page for one FeatureDefinition; it implements ICollectorNavigation so the view model can ask
    /// it to push pickers or pop itself through NavigateTo.
    /// </summary>
    public class FormEditPage : ContentPageWithBackIntercept, ICollectorNavigation
    {
        /// <summary>
        /// Singleton collect manager, used for the selected project's unit setting, file saving and
        /// change notification.
        /// </summary>
        private readonly CollectManager Manager;
        private readonly FormEditViewModel m_Model;
        /// <summary>
        /// Allowed range for the averaging entry, whether it holds a duration or a count of valid
        /// positions: 2 to 3600. The constructor clamps the model's value into this range, and
        /// AveragePositionValueChanged flags text outside it as invalid.
        /// </summary>
        private const int MAX_REC_DURATION_SECONDS = 3600;
        private const int MIN_REC_DURATION_SECONDS = 2;
        /// <summary>
        /// Auto-vertex limits per unit. Seconds run 1 to 60. Distance runs 1 to 1000 in meters or 3
        /// to 3000 in feet, and isMetric picks between the two distance pairs.
        /// </summary>
        private const int MAX_AUTOVERTEX_SECONDS = 60;
        private const int MAX_AUTOVERTEX_METERS = 1000;
        private const int MAX_AUTOVERTEX_FEET = 3000;
        private const int MIN_AUTOVERTEX_SECONDS = 1;
        private const int MIN_AUTOVERTEX_METERS = 1;
        private const int MIN_AUTOVERTEX_FEET = 3;
        /// <summary>
        /// Feet-to-meter factor, applied when a distance typed in feet is stored back into the
        /// definition.
        /// </summary>
        private const double ONE_FEET_IN_METER = 0.3048;

        /// <summary>
        /// The initial* fields hold the definition's values as they were when the page opened. The
        /// handlers and CheckChangesAndPop compare current values against them to decide what
        /// counts as a change.
        /// </summary>
        private readonly int initialRecInterval;

        private readonly int initialStrokeWeight;

        private readonly int initialShapeScale;

        private readonly int initialLabelId;

        private readonly bool initialIsPointAverage;

        private readonly bool initialIsAutoVertexTypeDistance;

        private readonly bool initialIsPointAverageWithValidPositions;

        private readonly string initialFillColor;

        private readonly string initialStrokeColor;

        /// <summary>
        /// Not readonly because AddConditionalSection fills it after building the conditional color
        /// string. It stays empty when the definition has no conditional fill section.
        /// </summary>
        private string initialConditionalFillColors = "";

        private readonly double initialFillOpacity;

        private readonly double initialStrokeOpacity;

        private readonly ShapeDrawFormEnum initialSymbolShapeDrawForm;

        private readonly double initialAutoVertexValue;

        private readonly FeatureDefinition formToEdit;

        /// <summary>
        /// Root stack of the scroll view, kept so AddConditionalSection can append its rows after
        /// the fixed controls.
        /// </summary>
        private readonly StackLayout mainStack;

        private readonly Frame shapeFillColor;

        private readonly Frame shapeStrokeColor;

        /// <summary>
        /// Grid at the top holding the symbol preview, the shape selector and the marker size
        /// picker.
        /// </summary>
        private readonly Grid shapeGridContainer;
        /// <summary>
        /// Marker size choices offered by the picker: every integer from 4 to 30, which makes 27
        /// entries.
        /// </summary>
        private const int MIN_SYMBOL_SCALE = 4;
        private const int MAX_SYMBOL_SCALE = 30;
        /// <summary>
        /// Not readonly because RefreshShapeDrawing removes and replaces this preview image on
        /// every redraw.
        /// </summary>
        private SvgCachedImage shapeSampleSvg;
        private readonly SvgCachedImage shapeSelectorSvg;
        private readonly CustomFormNumericEntry recordingIntervalEntry;
        private readonly CustomFormPicker shapeSizePicker;
        private readonly CustomFormPicker labelPicker;
        private readonly CustomFormNumericEntry autoVertexSecondsEntry;
        private readonly CustomFormNumericEntry autoVertexDistanceEntry;
        /// <summary>
        /// True unless the project's measure unit is something other than Metric, Unknown or None.
        /// It selects the distance title, warning, limits and the feet-to-meter conversion on save.
        /// </summary>
        private bool isMetric = true;

        /// <summary>
        /// Order matters here: the model is initialized and bound before the snapshots are taken,
        /// because the auto-vertex baseline reads model properties, and the UI tree must exist
        /// before AddConditionalSection appends to mainStack.
        /// </summary>
        public FormEditPage(FeatureDefinition formToEdit)
        {
            Manager = CollectManager.Instance();
            this.formToEdit = formToEdit;

            // The model comes from ViewModelManager and is then initialized with this page and the
            // definition. Initialize is what makes the model's properties reflect this form before
            // any binding reads them.
            m_Model = ViewModelManager.GetFormEditViewModel(this);
            m_Model.Initialize(this, this.formToEdit);

            BindingContext = m_Model;
            m_Model.PropertyChanged += Model_PropertyChanged;
            Title = m_Model.FeatureClassName;

            // The baseline interval depends on the averaging type: the ValidPositions count when
            // averaging by valid positions, otherwise the Duration. AveragePositionValueChanged
            // compares the typed integer against this one value.
            initialRecInterval = this.formToEdit.RecordingParameters.PointAverageType == PointAverageType.ValidPositions ? this.formToEdit.RecordingParameters.ValidPositions : this.formToEdit.RecordingParameters.Duration;

            initialIsPointAverage = this.formToEdit.RecordingParameters.PointAverage;

            // Without a stroke the baseline weight is 0, but the stroke color and opacity below
            // are still read from the definition's Stroke.
            if (this.formToEdit.Symbology.HasStroke)
                initialStrokeWeight = this.formToEdit.Symbology.Stroke.Weight;
            else
                initialStrokeWeight = 0;

            initialFillColor = this.formToEdit.Symbology.Fill.HexColor;

            initialStrokeColor = this.formToEdit.Symbology.Stroke.HexColor;

            // Opacities are rounded to three decimals here and in CheckChangesAndPop, so tiny
            // floating differences do not count as edits; 0.50004 and 0.5 both become 0.5.
            initialFillOpacity = Math.Round(this.formToEdit.Symbology.Fill.Opacity, 3);

            initialStrokeOpacity = Math.Round(this.formToEdit.Symbology.Stroke.Opacity, 3);

            initialSymbolShapeDrawForm = this.formToEdit.Symbology.Shape.DrawForm;

            initialShapeScale = this.formToEdit.Symbology.Shape.Scale;

            initialLabelId = this.formToEdit.Symbology.Label.AttributeID;

            initialIsPointAverageWithValidPositions = formToEdit.RecordingParameters.PointAverageType == PointAverageType.ValidPositions;
            initialIsAutoVertexTypeDistance = this.formToEdit.RecordingParameters.AutoVertex.FrequencyType == AutoVertexFrequencyType.Distance;
            // The auto-vertex baseline comes from the model's display-unit value for the active
            // type. Both auto-vertex handlers compare against this single value. If the form
            // starts in distance mode with 10 and the user switches to time and types 10 seconds,
            // the seconds entry reads UNCHANGED.
            initialAutoVertexValue = this.formToEdit.RecordingParameters.AutoVertex.FrequencyType == AutoVertexFrequencyType.Distance ? m_Model.AutoVertexValueMetersOrFeet : m_Model.AutoVertexValueSeconds;

            // Unknown and None fall back to metric, so only an explicit non-metric unit switches
            // the page to feet.
            isMetric = Manager.MySelectedProject.ProjectParameters.Presentation.MeasureUnit == MeasureUnitDefinition.Metric ||
                       Manager.MySelectedProject.ProjectParameters.Presentation.MeasureUnit == MeasureUnitDefinition.Unknown ||
                       Manager.MySelectedProject.ProjectParameters.Presentation.MeasureUnit == MeasureUnitDefinition.None;

            // isLine hides the fill column and retitles the GNSS section. isLineOrPoly hides the
            // point symbol controls and shows the auto-vertex section. isPhone shrinks the caption
            // row under the color frames.
            var isLine = this.formToEdit.Symbology.Geometry == GeometryType.Line;
            var isLineOrPoly = isLine || this.formToEdit.Symbology.Geometry == GeometryType.Polygon;
            var isPhone = Device.Idiom == TargetIdiom.Phone;

            var markerSizes = new List<int>();
            for (int size = MIN_SYMBOL_SCALE; size <= MAX_SYMBOL_SCALE; size++)
            {
                markerSizes.Add(size);
            }

            // Both distance warnings are formatted up front with their own limits; isMetric picks
            // one for the distance entry below.
            var rangeWarningMeters = string.Format(Language.Collecting_Warning_NumAttributeValidityRange, MIN_AUTOVERTEX_METERS, MAX_AUTOVERTEX_METERS);
            var rangewarningFeet = string.Format(Language.Collecting_Warning_NumAttributeValidityRange, MIN_AUTOVERTEX_FEET, MAX_AUTOVERTEX_FEET);

            Content = new ScrollView
            {
                BackgroundColor = Color.White,
                Content = new StackLayout
                {
                    Children =
                    {
                        new Grid
                        {
                            // Two 80-unit rows. Column 0 holds the tile image and the preview
                            // stacked across both rows. Column 1 holds the shape selector on top
                            // and the marker size picker below, and its width drops to 0 for lines
                            // and polygons.
                            RowDefinitions = Rows.Define(80, 80),
                            ColumnDefinitions =
                            {
                                new ColumnDefinition
                                {
                                    Width = GridLength.Star
                                },
                                new ColumnDefinition
                                {
                                    // Hide the symbol grid container when we are in line/polygon.
                                    Width = isLineOrPoly? 0 : GridLength.Star
                                }
                            },
                            Children =
                            {
                                new Image
                                {
                                    // Background tile drawn under the symbol preview, filling
                                    // column 0 with a 10-unit margin.
                                    Source = "Tile_Mtl.png",
                                    Aspect = Aspect.AspectFill,
                                    Margin = new Thickness(10)
                                }
                                    .Row(0)
                                    .Column(0)
                                    .RowSpan(2),
                                new SvgCachedImage
                                {
                                    HorizontalOptions = LayoutOptions.Center,
                                    VerticalOptions = LayoutOptions.Center
                                }
                                    .Row(0)
                                    .Column(0)
                                    .RowSpan(2)
                                    .Assign(out shapeSampleSvg),
                                new CustomFormView
                                {
                                    Title = Language.Setting_FC_Symbology_Shape,
                                    ContentView = new SvgCachedImage
                                    {
                                        WidthRequest = 30,
                                        HeightRequest = 30,
                                        Source = SvgImageSource.FromSvgString(GenerateEmptySymbol(m_Model.CurrentSymbol))
                                    }
                                        .BindTapGesture("PickShapeCommand")
                                        .Assign(out shapeSelectorSvg)
                                }
                                    .Row(0)
                                    .Column(1),
                                new CustomFormPicker
                                {
                                    Title = Language.Setting_FC_Symbology_MarkerSize,
                                    ItemsSource = markerSizes
                                }
                                    .Row(1)
                                    .Column(1)
                                    .Bind(CustomFormPicker.SelectedItemProperty, "MarkerScale")
                                    .Invoke(x => x.SelectedIndexChanged += ShapeSizePickerIndexChanged)
                                    .Assign(out shapeSizePicker)
                            }
                        }.Assign(out shapeGridContainer),
                        new CustomFormView
                        {
                            Title = Language.Setting_FC_Symbology_ColorAndWidth,
                            ContentView = new Grid
                            {
                                ColumnSpacing = 0,
                                RowDefinitions = Rows.Define(50, isPhone ? 15 : 28),
                                ColumnDefinitions =
                                    Columns.Define(
                                        isLine ? 0 : Stars(3),
                                        Stars(3), 
                                        Star, 
                                        Star,
                                        Star),
                                Children =
                                {
                                    new Frame
                                    {
                                        // Fill color frame. Tapping runs PickFillColorCommand with
                                        // parameter -1, while each conditional row frame passes
                                        // its row index 0, 1, 2 and so on, so the command can tell
                                        // the main fill from a conditional color. Background and
                                        // opacity follow the model's FillColorHex and FillOpacity.
                                        Margin = 5, HasShadow = false, BorderColor = Color.Black
                                    }
                                        .Row(0)
                                        .Column(0)
                                        .Assign(out shapeFillColor)
                                        .Bind(VisualElement.BackgroundColorProperty, "FillColorHex")
                                        .Bind(VisualElement.OpacityProperty, "FillOpacity")
                                        .TapGesture(g => g.Bind("PickFillColorCommand").CommandParameter = -1),
                                    new AutoSizeLabel
                                    {
                                        Text = Language.Setting_FC_Symbology_Fill,
                                        HorizontalTextAlignment = TextAlignment.Center,
                                        PhoneFontSize = 14
                                    }
                                        .Row(1)
                                        .Column(0),
                                    new Frame
                                    {
                                        Margin = 5, HasShadow = false, BorderColor = Color.Black
                                    }
                                        .Row(0)
                                        .Column(1)
                                        .Assign(out shapeStrokeColor)
                                        .Bind(VisualElement.BackgroundColorProperty, "StrokeColorHex")
                                        .Bind(VisualElement.OpacityProperty, "StrokeOpacity")
                                        .BindTapGesture("PickStrokeColorCommand"), 
                                    new AutoSizeLabel
                                    {
                                        Text = Language.Setting_FC_Symbology_Stroke, 
                                        HorizontalTextAlignment = TextAlignment.Center,
                                        PhoneFontSize = 14
                                    }
                                        .Row(1)
                                        .Column(1),
                                    new RoundButtonSvg
                                    {
                                        WidthRequest = 40,
                                        HeightRequest = 40,
                                        SvgSource = SvgImageSource.FromFile("button_Minus.svg")
                                    }
                                        .Row(0)
                                        .Column(2)
                                        .BindTapGesture("StrokeWidthDecreaseCommand"), 
                                    new AutoSizeLabel
                                    {
                                        HorizontalTextAlignment = TextAlignment.Center, 
                                        VerticalTextAlignment = TextAlignment.Center,
                                        PhoneFontSize = 20
                                    }
                                        .Row(0)
                                        .Column(3)
                                        .Bind(Label.TextProperty, "StrokeWidth"), 
                                    new RoundButtonSvg
                                    {
                                        WidthRequest = 40,
                                        HeightRequest = 40,
                                        SvgSource = SvgImageSource.FromFile("button_Plus.svg")
                                    }
                                        .Row(0)
                                        .Column(4)
                                        .BindTapGesture("StrokeWidthIncreaseCommand")
                                }
                            }
                        },
                        new CustomFormPicker
                        {
                            Title = Language.Setting_FC_Label,
                            PropertyToDisplay = "Name"
                        }
                            .Bind(CustomFormPicker.ItemsSourceProperty, "AttributesList", BindingMode.OneWay)
                            .Bind(CustomFormPicker.SelectedItemProperty, "AttributeForLabel", BindingMode.TwoWay)
                            .Invoke(x => x.SelectedIndexChanged += LabelSelectorIndexChanged)
                            .Assign(out labelPicker),
                        new CustomFormView
                        {
                            Title = isLine ? Language.Setting_FC_GNSSVertex : Language.Setting_FC_GNSSPosition,
                            ContentView = new StackLayout
                            {
                                Margin = new Thickness(8, 0, 0, 0),
                                Children =
                                {
                                    new CustomFormBooleanSegmentedControl
                                    {
                                        // Averaging block: the first control toggles
                                        // IsPointAverage. The second control and the interval
                                        // entry are only visible while averaging is on. The
                                        // entry's title switches between valid epochs and duration
                                        // through IsPointAverageWithValidPositions. The text is
                                        // bound two-way with format "{0:0}", and every edit runs
                                        // AveragePositionValueChanged.
                                        Title = Language.Setting_FC_GNSSPostionType,
                                        ItemsSource = new List<string>{Language.Setting_FC_SinglePosition, Language.Setting_FC_AveragePosition},
                                        VerticalOptions = LayoutOptions.Center,
                                        HorizontalOptions = LayoutOptions.FillAndExpand
                                    }
                                        .Bind(CustomFormBooleanSegmentedControl.IsTrueProperty, "IsPointAverage", BindingMode.TwoWay),
                                    new CustomFormBooleanSegmentedControl
                                    {
                                        Title = Language.Setting_FC_AverageType,
                                        ItemsSource = new List<string>{Language.Setting_FC_Duration, Language.Setting_FC_ValidPositions},
                                        VerticalOptions = LayoutOptions.Center,
                                        HorizontalOptions = LayoutOptions.FillAndExpand
                                    }
                                        .Bind(CustomFormBooleanSegmentedControl.IsTrueProperty, "IsPointAverageWithValidPositions", BindingMode.TwoWay)
                                        .Bind(IsVisibleProperty, "IsPointAverage"),
                                    new CustomFormNumericEntry
                                    {
                                        WarningMessage = string.Format(Language.Collecting_Warning_NumAttributeValidityRange, MIN_REC_DURATION_SECONDS, MAX_REC_DURATION_SECONDS)
                                    }.Assign(out recordingIntervalEntry)
                                        .Bind(IsVisibleProperty, "IsPointAverage")
                                        .Bind(CustomFormNumericEntry.TextProperty, "RecordingInterval", BindingMode.TwoWay, stringFormat: "{0:0}")
                                        .Bind(
                                            CustomFormEntryAbstract.TitleProperty,
                                            "IsPointAverageWithValidPositions",
                                            convert:
                                            (bool isPointAverage) => isPointAverage
                                                ? Language.Setting_FC_RecordingValidEpochs
                                                : Language.Setting_FC_RecordingDuration)
                                        .Invoke(x => x.TextChanged += AveragePositionValueChanged)
                                }
                            }
                        },
                        new CustomFormView
                        {
                            Title = Language.Setting_FC_GNSSAutoVertex,
                            ContentView = new StackLayout
                            {
                                Margin = new Thickness(8, 0, 0, 0),
                                Children =
                                {
                                    new CustomFormBooleanSegmentedControl
                                    {
                                        // The whole auto-vertex section is visible only for lines
                                        // and polygons, as set by IsVisible at its end. Inside it,
                                        // the seconds entry shows when IsAutoVertexTypeDistance is
                                        // false and the distance entry when it is true, so only
                                        // one interval entry is visible at a time.
                                        Title = Language.Setting_FC_GNSSPostionType,
                                        ItemsSource = new List<string>{Language.Setting_FC_AutoVertexTypeTime, Language.Setting_FC_AutoVertexTypeDistance}
                                    }
                                        .Bind(CustomFormBooleanSegmentedControl.IsTrueProperty, "IsAutoVertexTypeDistance", BindingMode.TwoWay),
                                    new CustomFormNumericEntry
                                    {
                                        Title = Language.Setting_FC_AutoVertexIntervalSeconds,
                                        WarningMessage = string.Format(Language.Collecting_Warning_NumAttributeValidityRange, MIN_AUTOVERTEX_SECONDS, MAX_AUTOVERTEX_SECONDS),
                                        NbDecimals = 0,
                                        AutoTrimTrailingZeros = true
                                    }.Assign(out autoVertexSecondsEntry)
                                        .Bind(CustomFormNumericEntry.TextProperty, "AutoVertexValueSeconds", BindingMode.TwoWay, stringFormat: "{0}")
                                        .Bind(IsVisibleProperty, "IsAutoVertexTypeDistance", convert: (bool isAutoVertexTypeDistance) => !isAutoVertexTypeDistance)
                                        .Invoke(x => x.TextChanged += AutoVertexSecondsChanged),
                                    new CustomFormNumericEntry
                                    {
                                        Title = isMetric ? Language.Setting_FC_AutoVertexIntervalMeters : Language.Setting_FC_AutoVertexIntervalFeet,
                                        Text = $"{m_Model.AutoVertexValueMetersOrFeet:F1}",
                                        WarningMessage = isMetric ? rangeWarningMeters : rangewarningFeet,
                                        NbDecimals = 1,
                                        AutoTrimTrailingZeros = true
                                    }.Assign(out autoVertexDistanceEntry)
                                        .Bind(CustomFormNumericEntry.TextProperty, "AutoVertexValueMetersOrFeet", BindingMode.OneWayToSource, new ConverterDoubleToCurrentCultureString())
                                        .Bind(IsVisibleProperty, "IsAutoVertexTypeDistance")
                                        .Invoke(x => x.TextChanged += AutoVertexDistanceChanged)
                                }
                            },
                            IsVisible = isLineOrPoly,
                        }
                    }
                }.Assign(out mainStack)
            };


            // The conditional fill section is added only when the definition has a conditional
            // fill with a non-zero attribute ID and at least one condition. AddConditionalSection
            // still returns early if that attribute ID matches none of the form's attributes.
            if (formToEdit.Symbology.ConditionalFill != null && formToEdit.Symbology.ConditionalFill.AttributeId != 0 &&
                     formToEdit.Symbology.ConditionalFill.Conditions.Count > 0)
                AddConditionalSection();

            // The first preview is drawn after a 100 ms delay on a background task.
            // RefreshShapeDrawing marshals its work back to the main thread, so touching the UI
            // from here is safe.
            Task.Run(async () =>
            {
                await Task.Delay(100);
                RefreshShapeDrawing();
            });
            // Clamps a stored interval into 2 to 3600 before the user sees it; a stored 0 becomes
            // 2 and 5000 becomes 3600.
            if (m_Model.RecordingInterval < MIN_REC_DURATION_SECONDS)
                m_Model.RecordingInterval = MIN_REC_DURATION_SECONDS;
            if (m_Model.RecordingInterval > MAX_REC_DURATION_SECONDS)
                m_Model.RecordingInterval = MAX_REC_DURATION_SECONDS;

            // Routes the back button through CheckChangesAndPop, so leaving the page always passes
            // through the change check and save.
            EnableBackButtonOverride = true;
            if (EnableBackButtonOverride)
            {
                CustomBackButtonAction = CheckChangesAndPop;
            }
        }



        /// <summary>
        /// Marks the label picker CHANGED when the selected attribute's ID differs from the one the
        /// form started with, and UNCHANGED when the user picks the original again. The sender is
        /// cast without a null check, so a handler must not run after the picker's selection is
        /// cleared.
        /// </summary>
        private void LabelSelectorIndexChanged(object sender, EventArgs e)
        {
            var picker = (CustomFormPicker)sender;
            var currSelection = (AttributeDefinition)picker.SelectedItem;
            if (currSelection.ID != initialLabelId)
            {
                picker.Status = CustomFormEntryAbstract.EntryStatusEnum.CHANGED;
            }
            else
            {
                picker.Status = CustomFormEntryAbstract.EntryStatusEnum.UNCHANGED;
            }
        }

        /// <summary>
        /// Sets the size picker's status against the starting scale, then writes the chosen size
        /// into the model's CurrentSymbol and redraws the preview. The new size therefore shows
        /// immediately, before anything is saved.
        /// </summary>
        private void ShapeSizePickerIndexChanged(object sender, EventArgs e)
        {
            var picker = (CustomFormPicker)sender;
            var currSelection = (int)picker.SelectedItem;
            if (currSelection != initialShapeScale)
            {
                picker.Status = CustomFormEntryAbstract.EntryStatusEnum.CHANGED;
            }
            else
            {
                picker.Status = CustomFormEntryAbstract.EntryStatusEnum.UNCHANGED;
            }

            m_Model.CurrentSymbol.Shape.Scale = currSelection;
            RefreshShapeDrawing();
        }

        /// <summary>
        /// Validates the seconds text with the current culture's number format. Unparseable or
        /// out-of-range text (below 1 or above 60) becomes INVALID_AND_CHANGED. Otherwise the
        /// difference from the baseline is rounded, and only a whole-unit difference counts as a
        /// change. With a baseline of 5, "5.4" rounds its 0.4 difference to 0 and stays UNCHANGED,
        /// while "5.6" rounds to 1 and is CHANGED.
        /// </summary>
        private void AutoVertexSecondsChanged(object sender, EventArgs e)
        {
            var entry = (CustomFormNumericEntry)sender;
            if (!double.TryParse(entry.Text, out var currSelection))
            {
                entry.Status = CustomFormEntryAbstract.EntryStatusEnum.INVALID_AND_CHANGED;
                return;
            }

            if (currSelection < MIN_AUTOVERTEX_SECONDS || currSelection > MAX_AUTOVERTEX_SECONDS)
            {
                entry.Status = CustomFormEntryAbstract.EntryStatusEnum.INVALID_AND_CHANGED;
                return;
            }

            if (Math.Round(Math.Abs(currSelection - initialAutoVertexValue)) != 0)
            {
                entry.Status = CustomFormEntryAbstract.EntryStatusEnum.CHANGED;
            }
            else
            {
                entry.Status = CustomFormEntryAbstract.EntryStatusEnum.UNCHANGED;
            }
        }

        /// <summary>
        /// Same pattern for distance, with limits chosen by isMetric: 1 to 1000 m or 3 to 3000 ft.
        /// A change must reach 0.1 in the entry's unit, so with a baseline of 10, "10.05" stays
        /// UNCHANGED while "10.1" is CHANGED.
        /// </summary>
        private void AutoVertexDistanceChanged(object sender, EventArgs e)
        {
            var entry = (CustomFormNumericEntry)sender;
            if (!double.TryParse(entry.Text, out var currSelection))
            {
                entry.Status = CustomFormEntryAbstract.EntryStatusEnum.INVALID_AND_CHANGED;
                return;
            }

            var min = isMetric ? MIN_AUTOVERTEX_METERS : MIN_AUTOVERTEX_FEET;
            var max = isMetric ? MAX_AUTOVERTEX_METERS : MAX_AUTOVERTEX_FEET;
            if (currSelection < min || currSelection > max)
            {
                entry.Status = CustomFormEntryAbstract.EntryStatusEnum.INVALID_AND_CHANGED;
                return;
            }

            // The 0.1 threshold matches the one-decimal precision the entry displays.
            if (Math.Abs(currSelection - initialAutoVertexValue) >= 0.1)
            {
                entry.Status = CustomFormEntryAbstract.EntryStatusEnum.CHANGED;
            }
            else
            {
                entry.Status = CustomFormEntryAbstract.EntryStatusEnum.UNCHANGED;
            }
        }

        /// <summary>
        /// Accepts only whole numbers. Text that parses as a double but not an int, such as "12."
        /// or "12.6", is rounded and written back as "12" or "13", and the handler returns without
        /// setting a status. Text that is not a number at all becomes INVALID_AND_CHANGED.
        /// </summary>
        private void AveragePositionValueChanged(object sender, EventArgs e)
        {
            var entry = (CustomFormNumericEntry)sender;
            if (!int.TryParse(entry.Text, out var currSelection))
            {
                // Remove commas/dots that could be at the end while the user is still typing.
                if (double.TryParse(entry.Text, out double doubletSelection))
                {
                    // Math.Round uses banker's rounding here, so "2.5" becomes "2" and "3.5"
                    // becomes "4".
                    entry.Text = $"{Math.Round(doubletSelection):0}";
                }
                else
                {
                    entry.Status = CustomFormEntryAbstract.EntryStatusEnum.INVALID_AND_CHANGED;
                }
                return;
            }

            // After parsing, the value must fall within 2 to 3600 before it is compared with the
            // starting interval. Only a valid, differing value leaves the entry CHANGED, which is
            // the status CheckChangesAndPop requires before saving the interval.
            if (currSelection < MIN_REC_DURATION_SECONDS || currSelection > MAX_REC_DURATION_SECONDS)
            {
                entry.Status = CustomFormEntryAbstract.EntryStatusEnum.INVALID_AND_CHANGED;
                return;
            }

            if (currSelection == initialRecInterval)
            {
                entry.Status = CustomFormEntryAbstract.EntryStatusEnum.UNCHANGED;
            }
            else
            {
                entry.Status = CustomFormEntryAbstract.EntryStatusEnum.CHANGED;
            }
        }

        /// <summary>
        /// Only the model's "SvgIcon" notification triggers a redraw; every other property change
        /// is ignored here because the bindings already handle it.
        /// </summary>
        private void Model_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "SvgIcon":
                    RefreshShapeDrawing();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Runs in place of the back action. The symbology fields are read straight from the edited
        /// definition and compared with the snapshots. The recording, auto-vertex and label values
        /// are taken from the model and copied into the definition only where they differ. Anything
        /// modified triggers a save and a change notification. The finally block then always
        /// detaches the page and pops it, even after an exception.
        /// </summary>
        private void CheckChangesAndPop()
        {
            try
            {
                var isModified = false;
                // These checks read formToEdit.Symbology itself, not the model, so they detect
                // symbology edits only insofar as those edits land in this same definition. The
                // conditional colors are compared as the whole comma-joined string.
                if (formToEdit.Symbology.Shape.DrawForm != initialSymbolShapeDrawForm ||
                    formToEdit.Symbology.Shape.Scale != initialShapeScale ||
                    formToEdit.Symbology.Fill.HexColor != initialFillColor ||
                    Math.Round(formToEdit.Symbology.Fill.Opacity, 3) != initialFillOpacity ||
                    formToEdit.Symbology.Stroke.HexColor != initialStrokeColor ||
                    Math.Round(formToEdit.Symbology.Stroke.Opacity, 3) != initialStrokeOpacity ||
                    formToEdit.Symbology.Stroke.Weight != initialStrokeWeight ||
                    m_Model.FillColorHexForConditionals != initialConditionalFillColors)
                    isModified = true;

                if (m_Model.IsPointAverage != initialIsPointAverage)
                {
                    formToEdit.RecordingParameters.PointAverage = m_Model.IsPointAverage;
                    isModified = true;
                }

                // Switching the averaging type stores the model's interval into the field of the
                // new type. This happens regardless of the entry's status, so the current value
                // follows the type change.
                if (m_Model.IsPointAverageWithValidPositions != initialIsPointAverageWithValidPositions)
                {
                    if (m_Model.IsPointAverageWithValidPositions)
                    {
                        formToEdit.RecordingParameters.PointAverageType = PointAverageType.ValidPositions;
                        formToEdit.RecordingParameters.ValidPositions = m_Model.RecordingInterval;
                    }
                    else
                    {
                        formToEdit.RecordingParameters.PointAverageType = PointAverageType.Duration;
                        formToEdit.RecordingParameters.Duration = m_Model.RecordingInterval;
                    }

                    isModified = true;
                }

                // An interval edit is saved only while averaging is on and the entry's last
                // validation left it CHANGED. Text left invalid or unchanged, or averaging turned
                // off, keeps the stored value. The active type decides whether ValidPositions or
                // Duration receives it.
                if (m_Model.RecordingInterval != initialRecInterval && recordingIntervalEntry.Status == CustomFormEntryAbstract.EntryStatusEnum.CHANGED &&
                    m_Model.IsPointAverage)
                {
                    isModified = true;
                    if (m_Model.IsPointAverageWithValidPositions)
                    {
                        formToEdit.RecordingParameters.ValidPositions = m_Model.RecordingInterval;
                    }
                    else
                    {
                        formToEdit.RecordingParameters.Duration = m_Model.RecordingInterval;
                    }
                }

                if (m_Model.IsAutoVertexTypeDistance != initialIsAutoVertexTypeDistance)
                {
                    formToEdit.RecordingParameters.AutoVertex.FrequencyType = m_Model.IsAutoVertexTypeDistance ? AutoVertexFrequencyType.Distance : AutoVertexFrequencyType.Time;
                    isModified = true;
                }

                // A seconds edit is saved only in time mode, only when the entry is CHANGED, and
                // only when the value differs from the shared baseline.
                if (!m_Model.IsAutoVertexTypeDistance && autoVertexSecondsEntry.Status == CustomFormEntryAbstract.EntryStatusEnum.CHANGED
                    && m_Model.AutoVertexValueSeconds != initialAutoVertexValue)
                {
                    formToEdit.RecordingParameters.AutoVertex.Seconds = m_Model.AutoVertexValueSeconds;
                    isModified = true;
                }

                if (m_Model.IsAutoVertexTypeDistance && autoVertexDistanceEntry.Status == CustomFormEntryAbstract.EntryStatusEnum.CHANGED
                    && m_Model.AutoVertexValueMetersOrFeet != initialAutoVertexValue)
                {
                    // Distance is stored in meters, so feet are converted on save. For example,
                    // 100 ft is saved as 30.48; metric values pass through unchanged.
                    formToEdit.RecordingParameters.AutoVertex.Distance = m_Model.AutoVertexValueMetersOrFeet * (isMetric ? 1 : ONE_FEET_IN_METER);
                    isModified = true;
                }

                // A different label attribute ID is copied straight into the definition's Label.
                if (m_Model.AttributeForLabel.ID != initialLabelId)
                {
                    formToEdit.Symbology.Label.AttributeID = m_Model.AttributeForLabel.ID;
                    isModified = true;
                }

                // The XML save runs on a background task that is not awaited, so NotifyFormChanged
                // fires, and the page pops, without waiting for the file write to finish.
                if (isModified)
                {
                    Task.Run(async () =>
                    {
                        await
                        Manager.FileMngr.SaveUserFeatureClassXmlFile(formToEdit.FeatureClassID,
                            formToEdit);
                    });

                    Manager.NotifyFormChanged(formToEdit.FeatureClassID);
                }
            }
            catch (Exception)
            {
                // Any exception abandons the remaining checks and the save. Because the return
                // sits inside a try with finally, the cleanup and pop below still run.
                return;
            }
            finally
            {
                // the model is shared by every FormEditPage (ViewModelManager): this page no longer listens once it leaves,
                // nor do its controls (their pickers' handlers go first, as letting the model go empties the pickers)
                m_Model.PropertyChanged -= Model_PropertyChanged;
                shapeSizePicker.ClearAllEventHandlers();
                labelPicker.ClearAllEventHandlers();
                BindingContext = null;

                // On UWP the page is not popped here; on other platforms the pop is queued onto
                // the main thread.
                if (Device.RuntimePlatform != Device.UWP)
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await Navigation.PopAsync();
                    });
                }
            }
        }



        /// <summary>
        /// Dispatches the model's navigation requests. "Pop" closes the page; identifiers starting
        /// with "#" open the color picker with that identifier; other identifiers are parsed as an
        /// integer, and values below 17 open the shape picker for that draw form. Any other request
        /// does nothing.
        /// </summary>
        async Task ICollectorNavigation.NavigateTo(string navigateIdentifier, object optionalParameter)
        {
            if (navigateIdentifier == "Pop")
            {
                await Navigation.PopAsync();
            }
            else if (navigateIdentifier.StartsWith("#"))
            {
                //Color picker
                if (shapeFillColor != null)
                    shapeFillColor.IsEnabled = false;
                // Both color frames stay disabled while the push is awaited. The top-of-stack
                // check skips the push when a ColorPickerView is already showing, so a second tap
                // cannot stack two pickers.
                if (shapeStrokeColor != null)
                    shapeStrokeColor.IsEnabled = false;


                var stack = Navigation.NavigationStack;
                if (stack.Count == 0 || stack[stack.Count - 1].GetType() != typeof(ColorPickerView))
                {
                    await Navigation.PushAsync(new ColorPickerView(navigateIdentifier));
                }
                
                if (shapeFillColor != null)
                    shapeFillColor.IsEnabled = true;
                if (shapeStrokeColor != null)
                    shapeStrokeColor.IsEnabled = true;
            }
            else
            {
                // The integer is cast straight to ShapeDrawFormEnum; identifiers that do not
                // parse, or parse to 17 or more, are ignored.
                if (int.TryParse(navigateIdentifier, out var drawForm))
                {
                    if (drawForm < 17)
                    {
                        //Point shape picker
                        await Navigation.PushAsync(new ShapePickerPopup((ShapeDrawFormEnum)drawForm));
                    }
                }
            }
        }

        /// <summary>
        /// One-way converter that picks one entry from a comma-separated string by integer index.
        /// It lets each conditional color frame bind to the single FillColorHexForConditionals
        /// string. With "#FFFF0000,#800000FF" and parameter 1 it returns "#800000FF". A non-string
        /// value gives an empty string, and a missing, non-int or too-large index gives the first
        /// entry.
        /// </summary>
        public class CommaSeparatedStringsToStringConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                if (value == null || !(value is string))
                {
                    return string.Empty;
                }

                var values = ((string)value).Split(',');
                if (parameter == null || !(parameter is int))
                {
                    return values[0];
                }

                var index = (int)parameter;
                if (index >= values.Length)
                {
                    return values[0];
                }

                return values[index];
            }

            /// <summary>
            /// Binding back from a color to the joined string is not supported; the frames only
            /// read.
            /// </summary>
            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                throw new NotSupportedException();
            }
        }





        /// <summary>
        /// Appends the conditional fill section to mainStack: a title row, the source attribute
        /// shown read-only, and a two-column table with one row per condition. The left column
        /// holds the condition's label and the right column a tappable color frame. While building
        /// the table it also builds the model's comma-joined ARGB color string and records it as
        /// the baseline.
        /// </summary>
        private void AddConditionalSection()
        {
            var overallAttribute = formToEdit.Attributes.FirstOrDefault(x => x.ID == formToEdit.Symbology.ConditionalFill.AttributeId);
            if (overallAttribute == null)
            {
                return;
            }

            // Inline SVG used as the section's icon, 40 by 40 with a 100 by 100 view box.
            var iconConditionalFill = "<svg width='40' height='40' viewBox='0 0 100 100'>\r\n" +
                    "                    <polygon points='50,100 10,80 10,30 50,50' fill='#FF0000'/>\r\n" +
                    "                    <polygon points='50,100 90,80 90,30 50,50' fill='#0000FF'/>\r\n" +
                    "                    <polygon points='50,50 10,30 50,10 90,30' fill='#00FF00'/>\r\n" +
                    "                    <path d='M 50,100 L 10,80 L10,30 L50,50 L90,30 L90,80 L50,100 L50,50 M 10,30 L50,10 L90,30' fill='none' stroke='#000000' stroke-width='5' stroke-linejoin='round'/>\r\n" +
                    "                    </svg>";

            var conditionalColorsTitle = new CustomListItem()
            {
                Margin = new Thickness(16, 10, 16, 0),
                SvgString = iconConditionalFill,
                Title = Language.Setting_FC_Symbology_ConditionalsFillColors,
                FontAttributes = Xamarin.Forms.FontAttributes.Bold,
            };
            mainStack.Children.Add(conditionalColorsTitle);

            var entryData = new CustomFormEntryReadOnly()
            {
                Title = Language.Setting_FC_Symbology_ConditionalsSourceAttribute,
                Text = overallAttribute.Name,
                Margin = new Thickness(60, 10, 16, 10),
            };
            mainStack.Children.Add(entryData);

            var colorTable = new Grid()
            {
                RowSpacing = 0
            };
            // The label column gets two thirds of the width and the color column one third.
            colorTable.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(2, GridUnitType.Star)
            });
            colorTable.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star)
            });
            var row = 0;

            // The row counter ties three things together: the grid row, the converter index that
            // picks this row's color from the joined string, and the command parameter sent to
            // PickFillColorCommand. These must stay in the same order as the conditions.
            foreach (var node in formToEdit.Symbology.ConditionalFill.Conditions)
            {
                colorTable.RowDefinitions.Add(new RowDefinition { Height = new GridLength(50) });

                // Entries are comma-joined, so a comma goes in only when the string already holds
                // something. The string starts from whatever the model holds at this point.
                if (m_Model.FillColorHexForConditionals != "")
                    m_Model.FillColorHexForConditionals += ",";

                // Opacity becomes a two-digit hex alpha in front of the RGB digits, giving
                // #AARRGGBB. For example, opacity 0.5 gives (int)127.5 = 127 = "7F", so "#FF0000"
                // becomes "#7FFF0000". The cast truncates, so 1.0 gives "FF".
                int nbAlpha = (int)(node.Fill.Opacity * 255);
                string alpha = string.Format("{0:X2}", nbAlpha);

                m_Model.FillColorHexForConditionals += "#" + alpha + node.Fill.HexColor.Replace("#", string.Empty);

                // The row shows the condition's RightLabel, falling back to RightValue when the
                // label is null.
                var leftLabel = new AutoSizeLabel
                {
                    Text = node.RightLabel ?? node.RightValue,
                    VerticalTextAlignment = TextAlignment.Center,
                };

                var frame = new Frame { Margin = 5, HasShadow = false, BorderColor = Color.Black };
                frame.SetBinding(VisualElement.BackgroundColorProperty, new Binding
                {
                    Path = nameof(FormEditViewModel.FillColorHexForConditionals),
                    Converter = new CommaSeparatedStringsToStringConverter(),
                    ConverterParameter = row
                });

                var gesture = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
                gesture.SetBinding(TapGestureRecognizer.CommandProperty, new Binding
                {
                    Path = nameof(FormEditViewModel.PickFillColorCommand)
                });
                gesture.CommandParameter = row;
                frame.GestureRecognizers.Add(gesture);

                colorTable.Children.Add(leftLabel, 0, row);
                colorTable.Children.Add(frame, 1, row);

                row++;
            }

            // Snapshot taken after all rows are joined. CheckChangesAndPop treats any later
            // difference in the joined string as a symbology change.
            initialConditionalFillColors = m_Model.FillColorHexForConditionals;


            var clickableView = new CustomFormClickableView(colorTable, null)
            {
                Title = Language.Setting_FC_Symbology_ConditionalsValueAndColor,
                Margin = new Thickness(60, 0, 16, 0),
            };
            mainStack.Children.Add(clickableView);

        }

        /// <summary>
        /// Rebuilds the preview on the main thread, since it is also called from the constructor's
        /// background task. The old image is removed and a new one is added at row 0, column 0 with
        /// a row span of 2, matching the constructor's placement. Lines and polygons get a fixed
        /// 160-unit sample; points are sized from their scale. The shape selector icon is
        /// regenerated as well.
        /// </summary>
        private void RefreshShapeDrawing()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                shapeGridContainer.Children.Remove(shapeSampleSvg);
                shapeSampleSvg = null;
                shapeSampleSvg = new SvgCachedImage
                {
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center,
                };

                if (formToEdit.Symbology.Geometry == GeometryType.Line || formToEdit.Symbology.Geometry == GeometryType.Polygon)
                {
                    shapeSampleSvg.HeightRequest = shapeSampleSvg.WidthRequest = 160;
                    shapeSampleSvg.Source = GenerateSvgSampleForLineOrPoly(m_Model.CurrentSymbol);
                }
                else
                {
                    // Point preview size is twice the scale plus one, or 31 when the scale is 0 or
                    // less, then reduced to 80 percent with integer division. Scale 10 gives 21
                    // and then 21 × 80 / 100 = 16; scale 0 gives 31 and then 24.
                    var symbolSize = m_Model.CurrentSymbol.Shape.Scale > 0 ? m_Model.CurrentSymbol.Shape.Scale * 2 + 1 : 31;
                    symbolSize = symbolSize * 80 / 100;
                    shapeSampleSvg.HeightRequest = shapeSampleSvg.WidthRequest = symbolSize;
                    shapeSampleSvg.Source =
                            SvgImageSource.FromSvgString(SVGSymbolGenerator.GenerateSVGContent(m_Model.CurrentSymbol, 0, 0, false));
                }

                shapeGridContainer.Children.Add(shapeSampleSvg, 0, 0);
                Grid.SetRowSpan(shapeSampleSvg, 2);

                // The selector icon uses the outline-only symbol from GenerateEmptySymbol, so it
                // follows draw form changes but not the chosen colors.
                if (shapeSelectorSvg != null)
                    shapeSelectorSvg.Source =
                            SvgImageSource.FromSvgString(GenerateEmptySymbol(m_Model.CurrentSymbol));
            });
        }

        /// <summary>
        /// Builds a 160 by 160 SVG sample for a line or polygon by appending attributes to one open
        /// polyline or polygon element, then closing it. Only the Automatic draw form adds the
        /// shape; the fill and stroke attributes are added only in that branch.
        /// </summary>
        private string GenerateSvgSampleForLineOrPoly(SymbologyDefinition symbol)
        {
            var svgSymbol = "<svg xmlns='http://www.w3.org/2000/svg' width='160' height='160' viewBox='0 0 160 160'>";
            if (symbol.Shape.DrawForm == ShapeDrawFormEnum.Automatic)
            {
                //Line/Poly
                if (symbol.Geometry == GeometryType.Line)
                {
                    svgSymbol += string.Format($"<polyline points='0,150 40,80 140,140 160,40' ");
                }
                else if (symbol.Geometry == GeometryType.Polygon)
                {
                    svgSymbol += string.Format($"<polygon points='0,150 40,10 140,30 160,120 0,150' ");
                }

                // Fill comes from the symbol when it has one, otherwise fill is set to none. For a
                // line this means an open polyline is only filled when the symbol has a fill.
                if (symbol.HasFill)
                {
                    svgSymbol += string.Format($"fill='{symbol.Fill.HexColor}' ");
                    // Opacity is written with the invariant culture so the SVG always gets a '.'
                    // decimal separator; in a comma-decimal locale, 0.5 would otherwise become
                    // "0,5".
                    svgSymbol += string.Format(CultureInfo.InvariantCulture, "fill-opacity='{0}' ", symbol.Fill.Opacity);
                }
                else
                {
                    svgSymbol += $"fill='none' ";
                }

                // The stroke attributes are added only when the symbol has a stroke with a weight
                // above 0; otherwise the sample gets no stroke attributes at all.
                if (symbol.HasStroke && symbol.Stroke.Weight > 0)
                {
                    svgSymbol += string.Format($"stroke='{symbol.Stroke.HexColor}' ");
                    svgSymbol += string.Format($"stroke-width='{symbol.Stroke.Weight}' ");
                    svgSymbol += string.Format(CultureInfo.InvariantCulture, "stroke-opacity='{0}' ", symbol.Stroke.Opacity);
                }
            }

            svgSymbol += "/></svg>";

            return svgSymbol;
        }

        /// <summary>
        /// Builds an outline icon for the shape selector. It copies only the geometry and draw
        /// form, fixes the scale at 15, makes the fill fully transparent, and draws a fully opaque
        /// stroke of weight 1 with color value 0. The icon therefore shows the shape alone,
        /// whatever the user's colors and size.
        /// </summary>
        private string GenerateEmptySymbol(SymbologyDefinition symbol)
        {
            var strokeWeight = 1;

            var strokeColor = 0;

            var tempSymbology = new SymbologyDefinition()
            {
                Geometry = symbol.Geometry,
                Shape =
                {
                    DrawForm = symbol.Shape.DrawForm,
                    Scale = 15,
                },
                Fill = { Opacity = 0f },
                Stroke =
                {
                    Color = strokeColor,
                    Weight = strokeWeight,
                    Opacity = 1f,
                }
            };

            return SVGSymbolGenerator.GenerateSVGContent(tempSymbology, 0, 0, false);
        }

    }
}
