/*
 * Lets the user enter or review a location offset, as a distance and a true-north bearing, and
 * returns it as the popup result. The project's measure unit decides whether the distance is typed
 * in feet or in metres. Typed distances are converted to metres before the range checks and before
 * they are stored in offsetValues, while bearings stay in degrees. Each entry's TextChanged
 * handler marks the entry CHANGED or UNCHANGED against its initial value, adds INVALID when
 * needed, and then calls CheckIfCanBeSaved. That method enables OK only when no entry is invalid
 * and something has changed. OK dismisses with offsetValues, and Cancel dismisses with null.
 */
using System;
using Xamarin.CommunityToolkit.Markup;
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Forms;
using Torvoza.Common.Location;
using Torvoza.Mobile.Application.EZCollector.CustomControls;
using Torvoza.Mobile.Application.EZCollector.DataManagement;
using Torvoza.Mobile.Application.EZCollector.Resources;
using Torvoza.Common.Project;

namespace Torvoza.Mobile.Application.EZCollector.Views.Collect
{
    public class OffsetInputPopup : Popup
    {
        private readonly Button okButton;
        private readonly Button cancelButton;
        private readonly CustomFormNumericEntry distanceEntry;
        private readonly CustomFormNumericEntry angleEntry;
        /// <summary>
        /// True for both Imperial and USSurvey units, and fixed at construction.
        /// </summary>
        private readonly bool isImperial;
        /// <summary>
        /// Working copy that is edited as the user types and is handed back by OK.
        /// </summary>
        private LocationOffset offsetValues = new LocationOffset();
        /// <summary>
        /// Metres per typed unit; it stays 1 for metric projects.
        /// </summary>
        private double conversionFactor = 1;
        /// <summary>
        /// Both stay 0 when no current offset is given, so any typed value away from 0 counts as a
        /// change.
        /// </summary>
        private double initialDistance;
        private double initialAngle;
        readonly CollectManager Manager = CollectManager.Instance();
        private const double MINIMUM_OFFSET_DISTANCE_M = 0;
        private const double MAXIMUM_OFFSET_DISTANCE_M = 1000; //Has to match MapGeo for consistency
        private const double MINIMUM_OFFSET_ANGLE_DEG = 0;
        private const double MAXIMUM_OFFSET_ANGLE_DEG = 360; //Has to match MapGeo for consistency

        /// <summary>
        /// With canEditOffset set to false both entries are disabled, so the user cannot make edits
        /// and OK stays disabled.
        /// </summary>
        public OffsetInputPopup(LocationOffset currentOffset = null, bool canEditOffset = true)
        {
            // Needs a selected project with presentation parameters; a null anywhere in that chain
            // throws here.
            isImperial = Manager.MySelectedProject.ProjectParameters.Presentation.MeasureUnit == MeasureUnitDefinition.Imperial || Manager.MySelectedProject.ProjectParameters.Presentation.MeasureUnit == MeasureUnitDefinition.USSurvey;
            if (isImperial)
            {
                // feet to metres (international or US survey foot), for the offset validations, which are done in metres
                conversionFactor = Manager.MySelectedProject.ProjectParameters.Presentation.MeasureUnit == MeasureUnitDefinition.USSurvey ? 0.304800609601 : 0.3048;
            }
            if (currentOffset != null)
            {

                // The values are copied rather than keeping currentOffset itself, so edits never
                // touch the caller's object.
                offsetValues.Distance = initialDistance = currentOffset.Distance;
                offsetValues.BearingTrueNorthDD = initialAngle = currentOffset.BearingTrueNorthDD;
            }

            BindingContext = this;

            //The popup size has to be given here and cannot be changed at runtime.
            Size = new Size(300, 500);

            // Existing distances are shown in the display unit with 3 decimals: 10 m on an
            // international-foot project becomes 10 / 0.3048 = 32.808 ft.
            this.Content = new Frame()
            {
                CornerRadius = 10,
                Padding = 10,
                BackgroundColor = Color.White,

                Content =
                new StackLayout()
                {
                    Children =
                    {
                    new AutoSizeLabel
                        {
                            Text = Language.Offset_Title,
                            TextColor = Color.Black,
                            FontFamily="Arial",
                            FontAttributes = FontAttributes.Bold,
                            HeightRequest = (Device.Idiom == TargetIdiom.Phone ? 28 : 42),
                            PhoneFontSize = 18,
                        },
                        new CustomFormNumericEntry
                            {
                                Title = Language.Offset_Distance + (isImperial ? " (ft)" : " (m)"),
                                NbDecimals = 3,
                                Text = currentOffset != null ? string.Format("{0:F3}", offsetValues.Distance / conversionFactor) : "",
                                IsEnabled = canEditOffset,
                                AutoTrimTrailingZeros = true,
                                WarningMessage = string.Format(Language.Collecting_Warning_NumAttributeValidityRange, MINIMUM_OFFSET_DISTANCE_M, MAXIMUM_OFFSET_DISTANCE_M)
                            }.Assign(out distanceEntry),
                        new CustomFormNumericEntry
                            {
                                Title = Language.Offset_Bearing,
                                NbDecimals = 3,
                                Text = currentOffset != null ? string.Format("{0:F3}", offsetValues.BearingTrueNorthDD) : "",
                                IsEnabled = canEditOffset,
                                AutoTrimTrailingZeros = true,
                                WarningMessage = string.Format(Language.Collecting_Warning_NumAttributeValidityRange, MINIMUM_OFFSET_ANGLE_DEG, MAXIMUM_OFFSET_ANGLE_DEG)
                            }.Assign(out angleEntry),
                        new StackLayout{ VerticalOptions = LayoutOptions.FillAndExpand },
                        new StackLayout()
                        {
                            Orientation = StackOrientation.Horizontal,
                            Children =
                            {
                                new StackLayout
                                {
                                    // On Android this visible spacer pushes both buttons to the
                                    // right. On other platforms it is hidden and the buttons share
                                    // the row width.
                                    HorizontalOptions = LayoutOptions.FillAndExpand,
                                    IsVisible = Device.RuntimePlatform =="Android",
                                },
                                new Button{ Text = Language.Alert_GenericCancel, BackgroundColor = Color.Transparent, TextColor = Color.FromHex("#0073FF"), HorizontalOptions =(Device.RuntimePlatform =="Android"?LayoutOptions.End:LayoutOptions.FillAndExpand)}.Assign(out cancelButton),
                                new Button{ Text = Language.Alert_GenericOK, BackgroundColor = Color.Transparent, TextColor = Color.FromHex("#0073FF"),IsEnabled=false, HorizontalOptions =(Device.RuntimePlatform =="Android"?LayoutOptions.End:LayoutOptions.FillAndExpand)}.Assign(out okButton)
                            }
                        }
                    }
                }
            };

            // Handlers are attached only after the entries have their initial Text, so that text
            // does not run validation and OK starts disabled.
            cancelButton.Clicked += CancelButton_Clicked;
            okButton.Clicked += OkButton_Clicked;
            distanceEntry.TextChanged += DistanceEntry_TextChanged;
            angleEntry.TextChanged += AngleEntry_TextChanged;
        }

        private void OkButton_Clicked(object sender, System.EventArgs e)
        {
            // The caller gets the distance in metres, whatever unit was typed.
            this.Dismiss(offsetValues);
        }

        private void AngleEntry_TextChanged(object sender, System.EventArgs e)
        {
            CustomFormNumericEntry offsetAngleEntry = (CustomFormNumericEntry)sender;
            // Unparsable or empty text adds INVALID to the current status and leaves the stored
            // bearing as it was.
            if (double.TryParse(offsetAngleEntry.Text, out double value))
            {
                // The bearing is compared exactly, unlike the distance, which uses a rounding
                // tolerance.
                if (value != initialAngle)
                {
                    offsetAngleEntry.Status = CustomFormEntryAbstract.EntryStatusEnum.CHANGED;
                }
                else
                {
                    offsetAngleEntry.Status = CustomFormEntryAbstract.EntryStatusEnum.UNCHANGED;
                }
                // The range is 0 to 360 inclusive. INVALID is added on top of CHANGED or UNCHANGED
                // so that both facts are kept.
                if (value < MINIMUM_OFFSET_ANGLE_DEG || value > MAXIMUM_OFFSET_ANGLE_DEG)
                {
                    offsetAngleEntry.Status |= CustomFormEntryAbstract.EntryStatusEnum.INVALID;
                }
                // The value is stored even when out of range; CheckIfCanBeSaved keeps OK disabled
                // meanwhile.
                offsetValues.BearingTrueNorthDD = value;
            }
            else
            {
                offsetAngleEntry.Status |= CustomFormEntryAbstract.EntryStatusEnum.INVALID;
            }
            CheckIfCanBeSaved();
        }

        private void DistanceEntry_TextChanged(object sender, System.EventArgs e)
        {
            CustomFormNumericEntry offsetDistanceEntry = (CustomFormNumericEntry)sender;
            if (double.TryParse(offsetDistanceEntry.Text, out double value))
            {
                double valueM = value * conversionFactor; // the typed distance in metres
                // The tolerance is half a unit of the third shown decimal, expressed in metres.
                // Re-typing the shown 32.808 ft for an initial 10 m gives 32.808 * 0.3048 =
                // 9.99988 m. That is 0.00012 m off, below 0.0005 * 0.3048 = 0.00015, so the entry
                // stays UNCHANGED.
                if (Math.Abs(valueM - initialDistance) > 0.0005 * conversionFactor) // the text shows 3 decimals
                {
                    offsetDistanceEntry.Status = CustomFormEntryAbstract.EntryStatusEnum.CHANGED;
                }
                else
                {
                    offsetDistanceEntry.Status = CustomFormEntryAbstract.EntryStatusEnum.UNCHANGED;
                }
                // The limits are checked in metres, so on a feet project the 1000 m upper limit is
                // about 3280.8 ft.
                if (valueM < MINIMUM_OFFSET_DISTANCE_M || valueM > MAXIMUM_OFFSET_DISTANCE_M)
                {
                    offsetDistanceEntry.Status |= CustomFormEntryAbstract.EntryStatusEnum.INVALID;
                }
                offsetValues.Distance = valueM;
            }
            else
            {
                // The last parsed distance stays in offsetValues.
                offsetDistanceEntry.Status |= CustomFormEntryAbstract.EntryStatusEnum.INVALID;
            }

            CheckIfCanBeSaved();
        }

        /// <summary>
        /// Any entry whose status equals INVALID or INVALID_AND_CHANGED disables OK. So do both
        /// entries being UNCHANGED, since OK would then only return the initial values.
        /// </summary>
        private void CheckIfCanBeSaved()
        {
            if (distanceEntry.Status == CustomFormEntryAbstract.EntryStatusEnum.INVALID || distanceEntry.Status == CustomFormEntryAbstract.EntryStatusEnum.INVALID_AND_CHANGED ||
                angleEntry.Status == CustomFormEntryAbstract.EntryStatusEnum.INVALID || angleEntry.Status == CustomFormEntryAbstract.EntryStatusEnum.INVALID_AND_CHANGED)
            {
                okButton.IsEnabled = false;
            }
            else if (distanceEntry.Status == CustomFormEntryAbstract.EntryStatusEnum.UNCHANGED && angleEntry.Status == CustomFormEntryAbstract.EntryStatusEnum.UNCHANGED)
            {
                okButton.IsEnabled = false;
            }
            else
            {
                // Reached when no entry is invalid and at least one is not UNCHANGED.
                okButton.IsEnabled = true;
            }
        }

        private void CancelButton_Clicked(object sender, System.EventArgs e)
        {
            // A null result tells cancel apart from OK, which always returns an offset object.
            this.Dismiss(null);
        }
    }
}
