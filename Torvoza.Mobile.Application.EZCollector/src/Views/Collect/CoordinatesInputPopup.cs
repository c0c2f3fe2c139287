/*
 * Lets the user edit one position and returns it as an ITRF2000 latitude/longitude. The
 * constructor converts the incoming decimal degrees into the current mapping system and picks
 * metres, feet or US survey feet from that system's unit factor. It then shows either projected
 * X/Y entries or latitude/longitude entries, each with its own pair of TextChanged handlers. Every
 * handler marks its entry CHANGED, UNCHANGED or INVALID against a stored baseline, then calls
 * CheckIfCanBeSaved, which decides whether OK is enabled. OK converts the typed values back to SI
 * and ITRF2000 and dismisses with a LatLonHItem; Cancel or a "MayLogout" message dismisses with
 * null.
 */
using Torvoza.Mobile.Application.EZCollector.CustomControls;
using Torvoza.Mobile.Application.EZCollector.DataModels;
using Torvoza.Mobile.Application.EZCollector.Helpers;
using Torvoza.Mobile.Application.EZCollector.Projections;
using Torvoza.Mobile.Application.EZCollector.Resources;
using Torvoza.Mobile.Include.Unit;
using System;
using Xamarin.CommunityToolkit.Markup;
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Forms;
using static Torvoza.Mobile.Application.EZCollector.CustomControls.CustomFormEntryAbstract;

namespace Torvoza.Mobile.Application.EZCollector.Views.Collect
{
    /// <summary>
    /// Turns a bound string into true when it has at least one character; null and "" both give
    /// false.
    /// </summary>
    public class IsNotEmptyTextToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A bound value that is not a string makes this cast throw InvalidCastException.
            return !string.IsNullOrEmpty((string) value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only the forward direction is supported, so the converter must be used in one-way
            // bindings.
            throw new NotImplementedException();
        }
    }

    public class CoordinatesInputPopup : Popup
    {
        /// <summary>
        /// latDD and lonDD are decimal degrees and default to 0,0.
        /// </summary>
        public CoordinatesInputPopup(double latDD = 0, double lonDD = 0)
        {
            Size = new Size(300, 500);

            // These baselines are provisional: each branch below overwrites them with the values
            // actually put into the entries.
            this.m_InitialX = lonDD;
            this.m_InitialY = latDD;

            // A "MayLogout" message from MainView closes the popup with a null result, the same
            // result Cancel gives.
            MessagingCenter.Subscribe<MainView>(this, "MayLogout", (sender) =>
            {
                Dismiss(null);
                return;
            });

            // The Dismissed handler removes the subscription, so it lasts only while the popup is
            // open.
            Dismissed += CoordinatesInputPopup_Dismissed;

            // CurrentMappingUnits is compared with metre lengths: 1 means metres, 0.3048 the
            // international foot and 0.304800609601 the US survey foot. A factor that matches
            // neither foot value leaves m_DistanceUnit at metres but still clears m_IsMetric.
            if (ProjectionManager.Singleton().CurrentMappingUnits != 1)
            {
                // The comparison uses a 1e-12 tolerance rather than ==, because the factor is a
                // computed double.
                if (Math.Abs(ProjectionManager.Singleton().CurrentMappingUnits - 0.3048) <= 1e-12)
                {
                    this.m_DistanceUnit = Unit_Length.ceLENGTH_FEET;
                }
                else if (Math.Abs(ProjectionManager.Singleton().CurrentMappingUnits - 0.304800609601) <= 1e-12)
                {
                    this.m_DistanceUnit = Unit_Length.ceLENGTH_US_SURVEY_FEET;
                }
                this.m_IsMetric = false;
            }

            // A null result is handled below by showing and returning raw degrees.
            this.m_CurrentMapping = ProjectionManager.Singleton().ITRF2000ToCurrentMapping(latDD, lonDD, 0);

            Content = new Frame {
                CornerRadius = 10,
                Padding = 10,
                BackgroundColor = Color.White,

                Content = new StackLayout().Assign(out stackCoordinatesInput)
            };
            stackCoordinatesInput.Children.Add(new AutoSizeLabel {
                Text = Language.Geometry_Position,
                TextColor = Color.Black,
                FontFamily = "Arial",
                FontAttributes = FontAttributes.Bold,
                HeightRequest = Device.Idiom == TargetIdiom.Phone ? 28 : 42,
                PhoneFontSize = 18,
            });
            // X/Y entries are shown only when the conversion succeeded and the mapping is
            // projected; every other case uses latitude/longitude.
            if (this.m_CurrentMapping != null && !ProjectionManager.Singleton().CurrentMappingIsGeo)
            {
                // This label only names the unit; the numbers are formatted without a unit suffix.
                string unitSymbol = "(m)";
                if (m_DistanceUnit == Unit_Length.ceLENGTH_FEET)
                {
                    unitSymbol = "(" + EZCollector.Resources.Units.Length_Symbol_Feet_Chars + ")";
                }
                else if (m_DistanceUnit == Unit_Length.ceLENGTH_US_SURVEY_FEET)
                {
                    unitSymbol = "(" + EZCollector.Resources.Units.Length_Symbol_US_Survey_Feet_Chars + ")";
                }
                m_YCoordEntry.Title = Language.Collecting_Label_Y + " " + unitSymbol;
                m_YCoordEntry.NbDecimals = 3;
                m_YCoordEntry.Text = UnitFormatHelper.FormatLength(this.m_CurrentMapping.Y, m_DistanceUnit, 3, UnitFormatHelper.OutputType.NoUnit, false, false);
                // The handler is attached after Text is set, so filling in the starting value does
                // not fire it. The _XY handlers apply no range check.
                m_YCoordEntry.TextChanged += YCoordEntry_TextChanged_XY;

                m_XCoordEntry.Title = Language.Collecting_Label_X + " " + unitSymbol;
                m_XCoordEntry.NbDecimals = 3;
                m_XCoordEntry.Text = UnitFormatHelper.FormatLength(this.m_CurrentMapping.X, m_DistanceUnit, 3, UnitFormatHelper.OutputType.NoUnit, false, false);
                m_XCoordEntry.TextChanged += XCoordEntry_TextChanged_XY;

                // X comes before Y here, while the degree branch lists latitude first.
                stackCoordinatesInput.Children.Add(m_XCoordEntry);
                stackCoordinatesInput.Children.Add(m_YCoordEntry);

                // These baselines are what the _XY handlers compare parsed text against when
                // deciding CHANGED or UNCHANGED.
                this.m_InitialX = this.m_CurrentMapping.X;
                this.m_InitialY = this.m_CurrentMapping.Y;
            }
            else
            {
                m_YCoordEntry.Title = Language.Collecting_Label_LatitudeDD;
                m_YCoordEntry.NbDecimals = 8;
                // The value is shown with 8 decimals. When no mapping coordinate exists, latDD is
                // shown through plain ToString() instead.
                m_YCoordEntry.Text = this.m_CurrentMapping != null ? this.m_CurrentMapping.Latitude.ToString("0.00000000") : latDD.ToString();
                m_YCoordEntry.WarningMessage = Language.Collecting_Warning_InvalidLatitude;
                // As in the X/Y branch, the handler is subscribed only after the initial text is
                // set.
                m_YCoordEntry.TextChanged += YCoordEntry_TextChanged;

                m_XCoordEntry.Title = Language.Collecting_Label_LongitudeDD;
                m_XCoordEntry.NbDecimals = 8;
                m_XCoordEntry.Text = this.m_CurrentMapping != null ? this.m_CurrentMapping.Longitude.ToString("0.00000000") : lonDD.ToString();
                m_XCoordEntry.WarningMessage = Language.Collecting_Warning_InvalidLongitude;
                m_XCoordEntry.TextChanged += XCoordEntry_TextChanged;

                stackCoordinatesInput.Children.Add(m_YCoordEntry);
                stackCoordinatesInput.Children.Add(m_XCoordEntry);

                // With a mapping coordinate, the baseline is its full-precision longitude.
                // Otherwise it is the lonDD argument.
                this.m_InitialX = this.m_CurrentMapping != null ? this.m_CurrentMapping.Longitude : lonDD;
                this.m_InitialY = this.m_CurrentMapping != null ? this.m_CurrentMapping.Latitude : latDD;
            }

            // The current mapping system's name is shown read-only, so the user knows which system
            // the numbers refer to.
            CustomFormEntryReadOnly mappingEntry = new CustomFormEntryReadOnly {
                Title = Language.MainSettings_Item_Mapping,
                Text = ProjectionManager.Singleton().CurrentMappingName
            };
            stackCoordinatesInput.Children.Add(mappingEntry);

            StackLayout buttonStackLayout = new StackLayout {
                Orientation = StackOrientation.Horizontal
            };

            Button cancelButton = new Button() {
                Text = Language.Alert_GenericCancel,
                BackgroundColor = Color.Transparent,
                TextColor = Color.FromHex("#0073FF"),
                HorizontalOptions = Device.RuntimePlatform == Device.Android ? LayoutOptions.End : LayoutOptions.FillAndExpand
            };
            cancelButton.Clicked += CancelButton_Clicked;
            
            // OK starts disabled. Only CheckIfCanBeSaved enables it, after an edit leaves both
            // entries valid.
            okButton.Text = Language.Alert_GenericOK;
            okButton.BackgroundColor = Color.Transparent;
            okButton.TextColor = Color.FromHex("#0073FF");
            okButton.HorizontalOptions = Device.RuntimePlatform == Device.Android ? LayoutOptions.End : LayoutOptions.FillAndExpand;
            okButton.IsEnabled = false;
            okButton.Clicked += OkButton_Clicked;

            // On Android, an empty expanding StackLayout pushes both buttons to the right. On
            // other platforms each button fills and expands, so they share the row width.
            if (Device.RuntimePlatform == Device.Android)
            {
                buttonStackLayout.Children.Add(new StackLayout {
                    HorizontalOptions = LayoutOptions.FillAndExpand
                });
            }

            buttonStackLayout.Children.Add(cancelButton);
            buttonStackLayout.Children.Add(okButton);

            // This expanding spacer keeps the button row at the bottom of the fixed 300x500 popup.
            StackLayout divider = new StackLayout() {
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            stackCoordinatesInput.Children.Add(divider);
            stackCoordinatesInput.Children.Add(buttonStackLayout);
        }

        /// <summary>
        /// Parsing uses the current culture. If either entry fails to parse, nothing happens and
        /// the popup stays open.
        /// </summary>
        private void OkButton_Clicked(object sender, EventArgs e)
        {
            double x;
            double y;
            if (double.TryParse(m_XCoordEntry.Text, out x) && double.TryParse(m_YCoordEntry.Text, out y))
            {
                // Save current mapping values 
                if (this.m_CurrentMapping != null)
                {
                    // For a geographic mapping, the Y entry holds latitude and the X entry holds
                    // longitude.
                    if (ProjectionManager.Singleton().CurrentMappingIsGeo)
                    {
                        this.m_CurrentMapping.Latitude = y;
                        this.m_CurrentMapping.Longitude = x;
                    }
                    else
                    {
                        // Typed values are in the display unit. Non-metric input is converted to
                        // SI before being stored on the coordinate.
                        this.m_CurrentMapping.X = m_IsMetric ? x : LengthConvert.UnitToSI(m_DistanceUnit, x);
                        this.m_CurrentMapping.Y = m_IsMetric ? y : LengthConvert.UnitToSI(m_DistanceUnit, y);
                    }
                    try
                    {
                        // The edited mapping coordinate is converted back to ITRF2000, and height
                        // is set to 0. If the conversion throws, the empty catch leaves the popup
                        // open with no result.
                        var mappingSystemCoordinate = ProjectionManager.Singleton().CurrentMappingToITRF2000(this.m_CurrentMapping);
                        LatLonHItem latLonH = new LatLonHItem(mappingSystemCoordinate.Latitude, mappingSystemCoordinate.Longitude, 0);
                        Dismiss(latLonH);
                    }
                    catch { }
                }
                else
                {
                    // With no mapping coordinate, the entries already hold degrees, so Y becomes
                    // latitude and X becomes longitude.
                    LatLonHItem latLonH = new LatLonHItem(y, x, 0);
                    Dismiss(latLonH);
                }
            }
        }
        private void CancelButton_Clicked(object sender, EventArgs e)
        {
            Dismiss(null);
        }

        /// <summary>
        /// Longitude handler. Status is CHANGED or UNCHANGED against m_InitialX, and the INVALID
        /// flag is OR-ed on outside [-180, 180]. For example, 200 differs from the baseline and is
        /// out of range, so it gets CHANGED|INVALID.
        /// </summary>
        private void XCoordEntry_TextChanged(object sender, EventArgs e)
        {
            CustomFormNumericEntry cfe = (CustomFormNumericEntry) sender;
            if (double.TryParse(cfe.Text, out double value))
            {
                if (value != m_InitialX)
                {
                    cfe.Status = EntryStatusEnum.CHANGED;
                }
                else
                {
                    cfe.Status = EntryStatusEnum.UNCHANGED;
                }
                if (value < -180 || value > 180)
                {
                    cfe.Status |= EntryStatusEnum.INVALID;
                }
            }
            else
            {
                // Text that does not parse, including an empty entry, is marked invalid and
                // changed.
                cfe.Status = EntryStatusEnum.INVALID_AND_CHANGED;
            }
            CheckIfCanBeSaved();
        }

        /// <summary>
        /// Latitude counterpart of the longitude handler, checking against m_InitialY and the range
        /// [-90, 90].
        /// </summary>
        private void YCoordEntry_TextChanged(object sender, EventArgs e)
        {
            CustomFormNumericEntry cfe = (CustomFormNumericEntry) sender;
            if (double.TryParse(cfe.Text, out double value))
            {
                if (value != m_InitialY)
                {
                    cfe.Status = EntryStatusEnum.CHANGED;
                }
                else
                {
                    cfe.Status = EntryStatusEnum.UNCHANGED;
                }
                if (value < -90 || value > 90)
                {
                    cfe.Status |= EntryStatusEnum.INVALID;
                }
            }
            else
            {
                cfe.Status = EntryStatusEnum.INVALID_AND_CHANGED;
            }
            CheckIfCanBeSaved();
        }

        /// <summary>
        /// Projected-coordinate handlers only compare with the baseline. Any number that parses is
        /// accepted.
        /// </summary>
        private void XCoordEntry_TextChanged_XY(object sender, EventArgs e)
        {
            CustomFormNumericEntry cfe = (CustomFormNumericEntry) sender;
            if (double.TryParse(cfe.Text, out double value))
            {
                if (value != m_InitialX)
                {
                    cfe.Status = EntryStatusEnum.CHANGED;
                }
                else
                {
                    cfe.Status = EntryStatusEnum.UNCHANGED;
                }
            }
            else
            {
                cfe.Status = EntryStatusEnum.INVALID_AND_CHANGED;
            }
            CheckIfCanBeSaved();
        }

        private void YCoordEntry_TextChanged_XY(object sender, EventArgs e)
        {
            CustomFormNumericEntry cfe = (CustomFormNumericEntry) sender;
            if (double.TryParse(cfe.Text, out double value))
            {
                if (value != m_InitialY)
                {
                    cfe.Status = EntryStatusEnum.CHANGED;
                }
                else
                {
                    cfe.Status = EntryStatusEnum.UNCHANGED;
                }
            }
            else
            {
                cfe.Status = EntryStatusEnum.INVALID_AND_CHANGED;
            }
            CheckIfCanBeSaved();
        }

        /// <summary>
        /// OK is disabled when either entry is invalid, or when both are unchanged; otherwise it is
        /// enabled. For example, X CHANGED with Y UNCHANGED enables OK, and X INVALID_AND_CHANGED
        /// disables it whatever Y holds.
        /// </summary>
        private void CheckIfCanBeSaved()
        {
            if (m_XCoordEntry.Status == EntryStatusEnum.INVALID
                || m_XCoordEntry.Status == EntryStatusEnum.INVALID_AND_CHANGED
                || m_YCoordEntry.Status == EntryStatusEnum.INVALID
                || m_YCoordEntry.Status == EntryStatusEnum.INVALID_AND_CHANGED)
            {
                okButton.IsEnabled = false;
            }
            else if (m_XCoordEntry.Status == EntryStatusEnum.UNCHANGED
                && m_YCoordEntry.Status == EntryStatusEnum.UNCHANGED)
            {
                okButton.IsEnabled = false;
            }
            else
            {
                okButton.IsEnabled = true;
            }
        }

        #region Private member fields

        /// <summary>
        /// Baselines are in whichever units the chosen branch uses: degrees, or the mapping
        /// coordinate's X/Y.
        /// </summary>
        double m_InitialX;
        double m_InitialY;

        /// <summary>
        /// When m_IsMetric is false, OkButton_Clicked converts X/Y from m_DistanceUnit to SI before
        /// storing them.
        /// </summary>
        bool m_IsMetric = true;
        Unit_Length m_DistanceUnit = Unit_Length.ceLENGTH_METER;

        private readonly StackLayout stackCoordinatesInput;

        CustomFormNumericEntry m_YCoordEntry = new CustomFormNumericEntry();
        CustomFormNumericEntry m_XCoordEntry = new CustomFormNumericEntry();

        Button okButton = new Button();

        /// <summary>
        /// Stays null when the constructor could not convert the input, which switches the popup to
        /// raw-degree mode.
        /// </summary>
        private readonly Library.Projection.MappingSystemCoordinate m_CurrentMapping;

        /// <summary>
        /// Undoes the "MayLogout" subscription made in the constructor, so a dismissed popup no
        /// longer reacts to the message.
        /// </summary>
        private void CoordinatesInputPopup_Dismissed(object sender, PopupDismissedEventArgs e)
        {
            MessagingCenter.Unsubscribe<MainView>(this, "MayLogout");
        }
        #endregion

    }
}
