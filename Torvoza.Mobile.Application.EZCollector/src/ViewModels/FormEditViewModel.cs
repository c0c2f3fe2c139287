/*
 * Backs a settings page that edits one feature class's symbology and recording parameters.
 * Initialize copies the FeatureDefinition's values into bindable properties and keeps its
 * symbology as CurrentSymbol. The commands open color or shape pickers through the navigator,
 * passing an #AARRGGBB string or a draw-form number. The pickers answer through MessagingCenter
 * "NewColor" and "NewShape" messages, which write into both the properties and CurrentSymbol and
 * rebuild the SVG preview. m_ColorType and conditionalFillColorIndex are set when a pick command
 * runs and decide where the returned color is stored, so a pick must come before its reply.
 */
using Torvoza.Mobile.Application.EZCollector.Resources;
using xForms = Xamarin.Forms;
using Torvoza.Mobile.Application.EZCollector.Interfaces;
using Torvoza.Mobile.Application.EZCollector.DataManagement;
using Rg.Plugins.Popup.Extensions;
using System.Collections.Generic;
using Torvoza.Mobile.Application.EZCollector.Views.Settings;
using static Torvoza.Common.Dictionary.FeatureDefinition;
using Torvoza.Common.Dictionary;
using Xamarin.Essentials;
using System;
using System.Linq;
using System.Windows.Input;
using FFImageLoading.Svg.Forms;
using Torvoza.Common.SVG;
using Torvoza.Common.Project;

namespace Torvoza.Mobile.Application.EZCollector.ViewModels
{
    class FormEditViewModel : ViewModelBase
    {
        #region Members

        /// <summary>
        /// Initialize replaces this, so the navigator given there is the one the commands use.
        /// </summary>
        EZCollector.Interfaces.ICollectorNavigation m_Navigator;

        private readonly CollectManager Manager = CollectManager.Instance();

        /// <summary>
        /// The first maximum applies to line geometries and the second to all others; Initialize
        /// copies one into Current_Stroke_Width_Max.
        /// </summary>
        private readonly int STROKE_WIDTH_MAX = 9;
        private readonly int STROKE_WIDTH_MAX2 = 2;
        private int Current_Stroke_Width_Max = 9;

        private readonly int STROKE_WIDTH_MIN = 1;
        /// <summary>
        /// Never assigned here, so it holds 0 and non-line geometries may lower the stroke width to
        /// 0.
        /// </summary>
        private readonly int STROKE_WIDTH_MIN2;
        private int Current_Stroke_Width_Min = 1;

        /// <summary>
        /// Records which picker was opened last, so the "NewColor" reply knows whether it is a fill
        /// or a stroke color.
        /// </summary>
        SymbolColorTypeEnum m_ColorType = SymbolColorTypeEnum.FILL;
        /// <summary>
        /// Distances are stored in meters; dividing by this gives feet for display, e.g. 10 m
        /// becomes about 32.81 ft.
        /// </summary>
        readonly double ONE_FEET_IN_METER = 0.3048;

        FeatureDefinition m_FormToEdit;

        SvgImageSource m_SvgIcon;

        /// <summary>
        /// Index into the comma-separated conditional fill colors chosen by the last fill pick; -1
        /// means the solid fill color.
        /// </summary>
        int conditionalFillColorIndex = -1;


        #endregion

        #region Properties




        /// <summary>
        /// The edited form's Symbology object itself, not a copy, so commands and messages change
        /// the FeatureDefinition directly.
        /// </summary>
        public SymbologyDefinition CurrentSymbol { get; private set; }

        public SvgImageSource SvgIcon
        {
            get { return m_SvgIcon; }
            set { SetProperty(ref m_SvgIcon, value); }
        }

        public string FeatureClassName { get { return m_FormToEdit.Name; } }
        /// <summary>
        /// Enum.GetName yields null if the geometry value has no named member.
        /// </summary>
        public string FeatureClassGeometry { get { return System.Enum.GetName(typeof(GeometryType), m_FormToEdit.Geometry); } }

        /// <summary>
        /// Maps each auto-vertex frequency value, as int, to its localized label.
        /// </summary>
        public Dictionary<int, string> AutoVertexTypeList { get; set; } = new Dictionary<int, string>();
        public int RecordingInterval { get; set; }

        bool m_IsPointAverage;
        public bool IsPointAverage
        {
            get { return m_IsPointAverage; }
            set { SetProperty(ref m_IsPointAverage, value); }
        }

        public int AutoVertexValueSeconds { get; set; }

        double m_AutoVertexValueMetersOrFeet;
        public double AutoVertexValueMetersOrFeet
        {
            get { return m_AutoVertexValueMetersOrFeet; }
            set
            {
                // Returns early when the value is unchanged; otherwise OnPropertyChanged is also
                // raised for this property.
                if (!SetProperty(ref m_AutoVertexValueMetersOrFeet, value)) return;
                OnPropertyChanged(nameof(AutoVertexValueMetersOrFeet));
            }
        }

        bool m_IsPointAverageWithValidPositions;
        public bool IsPointAverageWithValidPositions
        {
            get { return m_IsPointAverageWithValidPositions; }
            set { SetProperty(ref m_IsPointAverageWithValidPositions, value); }
        }

        /// <summary>
        /// Candidate attributes for the label picker, rebuilt by Initialize.
        /// </summary>
        public List<AttributeDefinition> AttributesList { get; private set; } = new List<AttributeDefinition>();

        bool m_IsAutoVertexTypeDistance;
        public bool IsAutoVertexTypeDistance
        {
            get { return m_IsAutoVertexTypeDistance; }
            set { SetProperty(ref m_IsAutoVertexTypeDistance, value); }
        }

        public ICommand PickFillColorCommand { get; private set; }
        public ICommand PickStrokeColorCommand { get; private set; }
        public ICommand PickShapeCommand { get; private set; }
        public ICommand StrokeWidthDecreaseCommand { get; private set; }
        public ICommand StrokeWidthIncreaseCommand { get; private set; }

        public bool IsMetric
        {
            get
            {
                // Unknown and None units count as metric, so only another unit shows feet.
                return (Manager.MySelectedProject.ProjectParameters.Presentation.MeasureUnit == MeasureUnitDefinition.Metric) ||
                    (Manager.MySelectedProject.ProjectParameters.Presentation.MeasureUnit == MeasureUnitDefinition.Unknown) ||
                    (Manager.MySelectedProject.ProjectParameters.Presentation.MeasureUnit == MeasureUnitDefinition.None);
            }
        }

        /// <summary>
        /// The color reply stores it as "#RRGGBB"; the pick command prefixes the alpha from
        /// FillOpacity before opening the picker.
        /// </summary>
        public string FillColorHex
        {
            get { return m_FillColorHex; }
            set
            {
                SetProperty(ref m_FillColorHex, value);
            }
        }

        /// <summary>
        /// Comma-separated color codes, one per conditional fill, addressed by
        /// conditionalFillColorIndex.
        /// </summary>
        string m_FillColorHexForConditionals = "";
        public string FillColorHexForConditionals
        {
            get { return m_FillColorHexForConditionals; }
            set
            {
                SetProperty(ref m_FillColorHexForConditionals, value);
            }
        }
        public float FillOpacity
        {
            get { return m_FillOpacity; }
            set { SetProperty(ref m_FillOpacity, value); }
        }

        public string StrokeColorHex
        {
            get { return m_StrokeColorHex; }
            set
            {
                SetProperty(ref m_StrokeColorHex, value);
            }
        }
        public float StrokeOpacity
        {
            get { return m_StrokeOpacity; }
            set { SetProperty(ref m_StrokeOpacity, value); }
        }
        public int StrokeWidth
        {
            get { return m_StrokeWidth; }
            set { SetProperty(ref m_StrokeWidth, value); }
        }

        public int MarkerScale
        {
            get { return m_MarkerScale; }
            set { SetProperty(ref m_MarkerScale, value); }
        }

        public ShapeDrawFormEnum ShapeDrawForm
        {
            get { return m_ShapeDrawForm; }
            set { SetProperty(ref m_ShapeDrawForm, value); }
        }

        public AttributeDefinition AttributeForLabel
        {
            get { return m_AttributeForLabel; }
            set { SetProperty(ref m_AttributeForLabel, value); }
        }

        string m_FillColorHex;
        float m_FillOpacity;
        string m_StrokeColorHex;
        float m_StrokeOpacity;
        int m_StrokeWidth;
        int m_MarkerScale;
        ShapeDrawFormEnum m_ShapeDrawForm;
        AttributeDefinition m_AttributeForLabel;

        private enum SymbolColorTypeEnum
        {
            FILL,
            STROKE
        }

        #endregion

        public FormEditViewModel(EZCollector.Interfaces.ICollectorNavigation navigateTo)
        {
            m_Navigator = navigateTo;

            // Only the Distance and Time values get entries; any other value is skipped.
            foreach (AutoVertexFrequencyType autoVertexType in Enum.GetValues(typeof(AutoVertexFrequencyType)))
            {
                if (autoVertexType == AutoVertexFrequencyType.Distance)
                    AutoVertexTypeList.Add((int)autoVertexType, Language.ProjectDetails_AutoVertexType_Distance);
                else if (autoVertexType == AutoVertexFrequencyType.Time)
                    AutoVertexTypeList.Add((int)autoVertexType, Language.ProjectDetails_AutoVertexType_Time);
            }

            PickFillColorCommand = new Xamarin.Forms.Command(async args =>
            {
                m_ColorType = SymbolColorTypeEnum.FILL;

                // The command parameter must be an int; a negative one selects the solid fill.
                conditionalFillColorIndex = (int)args;
                if (conditionalFillColorIndex < 0)
                {
                    //use the solid fill color
                    string alphaHex = string.Format("{0:X2}", (int)(FillOpacity * 255));
                    // FillOpacity 0.5 gives (int)127.5 = 127, hex 7F, so fill "#FF0000" is sent as
                    // "#7FFF0000".
                    await m_Navigator.NavigateTo("#"+ alphaHex + FillColorHex.Replace("#", string.Empty));
                }
                else
                {
                    //use the conditional fill color at the index
                    string[] listFillColors = FillColorHexForConditionals.Split(',');

                    // An index past the list falls back to the first color; with an empty string
                    // Split still returns one empty entry.
                    if(listFillColors.Length > conditionalFillColorIndex)
                        await m_Navigator.NavigateTo(listFillColors[conditionalFillColorIndex]);
                    else
                        await m_Navigator.NavigateTo(listFillColors[0]);
                }
            });

            PickStrokeColorCommand = new Xamarin.Forms.Command(async () =>
            {
                m_ColorType = SymbolColorTypeEnum.STROKE;
                // Uses the same alpha encoding as the fill, so opacity 1.0 becomes FF.
                string alphaHex =  string.Format("{0:X2}", (int)(StrokeOpacity * 255));
                await m_Navigator.NavigateTo("#" + alphaHex + StrokeColorHex.Replace("#", string.Empty));
            });

            PickShapeCommand = new Xamarin.Forms.Command(async () =>
            {
                // The shape picker is requested with the draw form's integer value as text.
                await m_Navigator.NavigateTo(((int)CurrentSymbol.Shape.DrawForm).ToString());
            });

            StrokeWidthDecreaseCommand = new Xamarin.Forms.Command(() =>
            {
                // Bounded by the limits Initialize set for the geometry: 1–9 for lines, 0–2
                // otherwise.
                if (StrokeWidth > Current_Stroke_Width_Min)
                {
                    StrokeWidth--;
                    // Updates the shared symbol as well, so the regenerated SVG preview shows the
                    // new width.
                    CurrentSymbol.Stroke.Weight = StrokeWidth;
                    SvgIcon = SvgImageSource.FromSvgString(SVGSymbolGenerator.GenerateSVGContent(CurrentSymbol, 0, 0, false, RGBCubeTypeEnum.None));
                }
            });

            StrokeWidthIncreaseCommand = new Xamarin.Forms.Command(() =>
            {
                if (StrokeWidth < Current_Stroke_Width_Max)
                {
                    StrokeWidth++;
                    CurrentSymbol.Stroke.Weight = StrokeWidth;
                    SvgIcon = SvgImageSource.FromSvgString(SVGSymbolGenerator.GenerateSVGContent(CurrentSymbol, 0, 0, false, RGBCubeTypeEnum.None));
                }
            });

            // Registered with this instance as subscriber. A new shape is written to both the
            // property and CurrentSymbol before the preview is rebuilt.
            Xamarin.Forms.MessagingCenter.Subscribe<ShapePickerPopup, ShapeDrawFormEnum>
                (this, "NewShape", (ShapePickerPopup view, ShapeDrawFormEnum NewDrawform) =>
            {
                CurrentSymbol.Shape.DrawForm = ShapeDrawForm = NewDrawform;
                SvgIcon = SvgImageSource.FromSvgString(SVGSymbolGenerator.GenerateSVGContent(CurrentSymbol, 0, 0, false, RGBCubeTypeEnum.None));
            });
            Xamarin.Forms.MessagingCenter.Subscribe<ColorPickerView, string>
                (this, "NewColor", (ColorPickerView sender, string HexColor) =>
                {
                    // HexColor is read as #AARRGGBB: Substring(3, 6) is RRGGBB and Substring(1, 2)
                    // the alpha. For "#80FF0000" the fill becomes "#FF0000", with opacity 128 /
                    // 255 rounded to three places, 0.502.
                    if (m_ColorType == SymbolColorTypeEnum.FILL)
                    {
                        if(conditionalFillColorIndex < 0)
                        {
                            //normal fill color
                            FillColorHex = CurrentSymbol.Fill.HexColor = "#" + HexColor.Substring(3, 6);
                            // If the alpha digits do not parse, the color still changes but the
                            // opacity keeps its old value.
                            if (int.TryParse(HexColor.Substring(1, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out int fillOpacity))
                            {
                                FillOpacity = (float)Math.Round(fillOpacity / 255d, 3);
                                CurrentSymbol.Fill.Opacity = FillOpacity;
                            }
                            SvgIcon = SvgImageSource.FromSvgString(SVGSymbolGenerator.GenerateSVGContent(CurrentSymbol, 0, 0, false, RGBCubeTypeEnum.None));
                            return;
                        }
                        
                        //the click on a conditional fill color
                        string[] listFillColors = FillColorHexForConditionals.Split(',');

                        // An index past the list stores nothing, unlike the pick command, which
                        // showed the first color. This branch also leaves the SVG preview as it
                        // was.
                        if (listFillColors.Length > conditionalFillColorIndex)
                        {
                            // The full string goes into the list, while the condition's fill gets
                            // the RGB part and a separate opacity.
                            listFillColors[conditionalFillColorIndex] = HexColor;
                            FillColorHexForConditionals = string.Join(",",listFillColors);

                            CurrentSymbol.ConditionalFill.Conditions[conditionalFillColorIndex].Fill.HexColor = "#" + HexColor.Substring(3, 6);
                            if (int.TryParse(HexColor.Substring(1, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out int fillOpacity))
                            {
                                CurrentSymbol.ConditionalFill.Conditions[conditionalFillColorIndex].Fill.Opacity = (float)Math.Round(fillOpacity / 255d, 3);
                                return;
                            }
                        }
                    }
                    else if (m_ColorType == SymbolColorTypeEnum.STROKE)
                    {
                        // Splits alpha and RGB the same way as the fill branch, but applies them
                        // to the stroke.
                        StrokeColorHex = CurrentSymbol.Stroke.HexColor = "#" + HexColor.Substring(3, 6);
                        if (int.TryParse(HexColor.Substring(1, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out int strokeOpacity))
                        {
                            StrokeOpacity = (float)Math.Round(strokeOpacity / 255d, 3);
                            CurrentSymbol.Stroke.Opacity = StrokeOpacity;
                        }
                        SvgIcon = SvgImageSource.FromSvgString(SVGSymbolGenerator.GenerateSVGContent(CurrentSymbol, 0, 0, false, RGBCubeTypeEnum.None));
                    }
                });
        }

        /// <summary>
        /// Must run before any command or message is handled, since those use CurrentSymbol. It
        /// replaces the navigator and resets the attribute list and the conditional colors. It then
        /// loads symbology and recording settings from the form.
        /// </summary>
        public void Initialize(EZCollector.Interfaces.ICollectorNavigation navigateTo, FeatureDefinition _FormToEdit)
        {
            m_FormToEdit = _FormToEdit;
            m_Navigator = navigateTo;
            AttributesList.Clear();
            FillColorHexForConditionals = "";
            
            //add to the list for the label selection all attributes that are not metadata or metadata for the guid
            foreach (AttributeDefinition att in m_FormToEdit.Attributes)
            {
                // Keeps attributes without metadata, plus the feature GUID metadata attribute.
                if (!att.HasMetadata || att.Metadata.Info == MetadataInfo.FeatureGuid)
                {
                    AttributesList.Add(att);
                }
            }
            //and add also the option to set the metadata last modified date as label
            AttributesList.Add(new AttributeDefinition
            {
                Format = AttributeFormat.Metadata,
                ID = 0,
                Name = Language.Setting_FC_No_Label,
                Metadata = new MetadataAttributeDefinition
                {
                    Info = MetadataInfo.LastChangedDateTime
                }
            });

            // Line geometries get the 1–9 stroke range; every other geometry gets 0–2.
            Current_Stroke_Width_Max = m_FormToEdit.Symbology.Geometry == GeometryType.Line ? STROKE_WIDTH_MAX : STROKE_WIDTH_MAX2;
            Current_Stroke_Width_Min = m_FormToEdit.Symbology.Geometry == GeometryType.Line ? STROKE_WIDTH_MIN : STROKE_WIDTH_MIN2;

            CurrentSymbol = _FormToEdit.Symbology;

            FillColorHex = m_FormToEdit.Symbology.Fill.HexColor;
            FillOpacity = m_FormToEdit.Symbology.Fill.Opacity;
            StrokeColorHex = m_FormToEdit.Symbology.Stroke.HexColor;
            StrokeOpacity = m_FormToEdit.Symbology.Stroke.Opacity;
            // A stored weight above the maximum is capped, e.g. weight 5 on a polygon shows 2. A
            // weight below the minimum is kept as it is.
            StrokeWidth = m_FormToEdit.Symbology.Stroke.Weight > Current_Stroke_Width_Max ? Current_Stroke_Width_Max : m_FormToEdit.Symbology.Stroke.Weight;

            ShapeDrawForm = m_FormToEdit.Symbology.Shape.DrawForm;
            MarkerScale = m_FormToEdit.Symbology.Shape.Scale;
            // Matched by ID, so a label ID of 0 selects the first attribute with ID 0, possibly
            // the appended entry. The result is null if no attribute matches.
            AttributeForLabel = AttributesList.FirstOrDefault(x => x.ID == m_FormToEdit.Symbology.Label.AttributeID);
            SvgIcon = SvgImageSource.FromSvgString(SVGSymbolGenerator.GenerateSVGContent(CurrentSymbol, 0, 0, false, RGBCubeTypeEnum.None));

            IsPointAverage = m_FormToEdit.RecordingParameters.PointAverage;

            if (IsPointAverage)
            {

                // Averaging by valid positions uses the position count; otherwise the duration is
                // used.
                RecordingInterval = m_FormToEdit.RecordingParameters.PointAverageType == PointAverageType.ValidPositions ?
                    m_FormToEdit.RecordingParameters.ValidPositions :
                    m_FormToEdit.RecordingParameters.Duration;
            }
            else
            {
                // Default shown when point averaging is off.
                RecordingInterval = 10;
            }

            // Set from the averaging type even when averaging is off.
            IsPointAverageWithValidPositions = m_FormToEdit.RecordingParameters.PointAverageType == PointAverageType.ValidPositions;

            AutoVertexValueSeconds = m_FormToEdit.RecordingParameters.AutoVertex.Seconds;
            // Metric keeps meters; otherwise meters / 0.3048 gives feet, e.g. 5 m shows as about
            // 16.4.
            AutoVertexValueMetersOrFeet = m_FormToEdit.RecordingParameters.AutoVertex.Distance / (IsMetric ? 1 : ONE_FEET_IN_METER);
            IsAutoVertexTypeDistance = m_FormToEdit.RecordingParameters.AutoVertex.FrequencyType == AutoVertexFrequencyType.Distance;
        }
    }
}
