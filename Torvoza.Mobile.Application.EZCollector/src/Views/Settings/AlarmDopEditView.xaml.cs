/*
 * Edits the selected project's alarm thresholds: maximum PDOP and HDOP, minimum satellite count,
 * and horizontal accuracy. The constructor reads the current values and snapshots them, then
 * builds each input control in code and adds it to AlarmEntryElements. Each control's change
 * handler compares the typed or picked value with its snapshot and sets the control's Status. The
 * intercepted back button writes only controls whose Status is CHANGED into the project's alarm
 * parameters, sends an "AlarmChanged" message if any were written, and then pops the page.
 * Accuracy is shown in metres or feet but always stored in metres.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Torvoza.Common.Project;
using Torvoza.Mobile.Application.EZCollector.CustomControls;
using Torvoza.Mobile.Application.EZCollector.DataManagement;
using Torvoza.Mobile.Application.EZCollector.Resources;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Torvoza.Mobile.Application.EZCollector.Views.Settings
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AlarmDopEditView : ContentPageWithBackIntercept
    {
        #region Attributes

        /// <summary>
        /// Values captured once in the constructor; the handlers compare against these to choose
        /// between CHANGED and UNCHANGED, so returning to the original value clears the CHANGED
        /// state.
        /// </summary>
        private readonly double m_InitialPDOP;
        private readonly double m_InitialHDOP;
        private readonly double m_InitialMinimumAccuracy;
        private readonly int m_InitialNbSats;

        #region Entry

        /// <summary>
        /// Created in the constructor rather than in XAML, because the title, range message and
        /// bindings depend on the project's unit and lock state.
        /// </summary>
        private readonly CustomFormNumericEntry m_MinimumAccuracyEntry;
        private readonly CustomFormNumericEntry m_PDOPEntry;
        private readonly CustomFormNumericEntry m_HDOPEntry;
        private readonly CustomFormPicker m_NbSatsEntry;

        #endregion

        #endregion

        #region Properties

        private double m_PDOP;
        private double m_HDOP;
        private double m_MinimumAccuracy;

        /// <summary>
        /// The setter raises PropertyChanged only when the value differs, so the TwoWay entry
        /// binding does not echo the same value back to the entry.
        /// </summary>
        public double PDOP
        {
            get => m_PDOP;
            set
            {
                bool hasChanged = m_PDOP != value;
                m_PDOP = value;
                if (hasChanged)
                {
                    OnPropertyChanged();
                }
            }
        }

        public double HDOP
        {
            get => m_HDOP;
            set
            {
                bool hasChanged = m_HDOP != value;
                m_HDOP = value;
                if (hasChanged)
                {
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Set by the picker's SelectedIndexChanged handler and read by the back action.
        /// </summary>
        public int NbSats { get; set; }

        /// <summary>
        /// Accuracy in metres as stored in the project; MinimumAccuracy holds the same value in
        /// display units.
        /// </summary>
        public double MinimumAccuracyMeters { get; set; }

        /// <summary>
        /// Accuracy in the displayed unit (metres or feet), fed from the entry text by a
        /// OneWayToSource binding.
        /// </summary>
        public double MinimumAccuracy
        {
            get => m_MinimumAccuracy;
            set
            {
                bool hasChanged = m_MinimumAccuracy != value;
                m_MinimumAccuracy = value;
                if (hasChanged)
                {
                    OnPropertyChanged();
                }
                // The stored metre value is recomputed on every set, even when the value is
                // unchanged; for example, 10 ft gives 10 × 0.3048 = 3.048 m, rounded to 3
                // decimals.
                MinimumAccuracyMeters = Math.Round(m_MinimumAccuracy * (IsMetric ? 1 : ONE_FEET_IN_METER), 3);
            }
        }

        /// <summary>
        /// A Metric unit, the default enum value and Unknown all count as metric, so feet are used
        /// only for any other explicit unit.
        /// </summary>
        public bool IsMetric
        {
            get => Manager.MySelectedProject.ProjectParameters.Presentation.MeasureUnit == MeasureUnitDefinition.Metric ||
                   Manager.MySelectedProject.ProjectParameters.Presentation.MeasureUnit == default(MeasureUnitDefinition) ||
                   Manager.MySelectedProject.ProjectParameters.Presentation.MeasureUnit == MeasureUnitDefinition.Unknown;
        }

        #endregion

        private readonly CollectManager Manager = CollectManager.Instance();
        /// <summary>
        /// The upper and lower bounds below are in the entry's own unit; 3280.84 ft is about 1000
        /// m.
        /// </summary>
        private readonly double ONE_FEET_IN_METER = 0.3048;
        private readonly double MAX_ACCURACY_METERS = 1000;
        private readonly double MIN_ACCURACY_METERS = 0.01;
        private readonly double MAX_ACCURACY_FEET = 3280.84;
        private readonly double MIN_ACCURACY_FEET = 0.03;
        public AlarmDopEditView()
        {
            InitializeComponent();
            BindingContext = this;
            // The flag is set just above, so the custom back action below is always installed.
            EnableBackButtonOverride = true;
            if (EnableBackButtonOverride)
            {
                // Commits are made only here, on back navigation; an entry left
                // INVALID_AND_CHANGED or UNCHANGED writes nothing.
                CustomBackButtonAction = async () =>
                {
                    bool valueChanged = false;
                    if(m_PDOPEntry.Status == CustomFormEntryAbstract.EntryStatusEnum.CHANGED)
                   {
                        valueChanged = true;
                        // The text is formatted before saving; ??= creates a DOP definition when
                        // the project had none, so the first edit turns the alarm on.
                        m_PDOPEntry.FormatText();
                        (Manager.MySelectedProject.ProjectParameters.Alarms.DOP ??= new DOPAlarmDefinition()).PDOPMax = PDOP;
                    }

                    if (m_HDOPEntry.Status == CustomFormEntryAbstract.EntryStatusEnum.CHANGED)
                    {
                        valueChanged = true;
                        m_HDOPEntry.FormatText();
                        (Manager.MySelectedProject.ProjectParameters.Alarms.DOP ??= new DOPAlarmDefinition()).HDOPMax = HDOP;
                    }

                    if (m_NbSatsEntry.Status == CustomFormEntryAbstract.EntryStatusEnum.CHANGED)
                    {
                        valueChanged = true;
                        (Manager.MySelectedProject.ProjectParameters.Alarms.Satellites ??= new SatAlarmDefinition()).Min = NbSats;
                    }
                    if(m_MinimumAccuracyEntry.Status == CustomFormEntryAbstract.EntryStatusEnum.CHANGED)
                    {
                        valueChanged = true;
                        m_MinimumAccuracyEntry.FormatText();
                        // Stores the metre value derived in the MinimumAccuracy setter, not the
                        // displayed number.
                        Manager.MySelectedProject.ProjectParameters.Alarms.HorizontalAccuracy.Max = MinimumAccuracyMeters;
                    }
                    // Listeners are notified only when at least one value was written.
                    if (valueChanged)
                    {
                        MessagingCenter.Send(this, "AlarmChanged");
                    }
                    // On UWP the page is not popped here.
                    if (Device.RuntimePlatform != Device.UWP)
                    {
                        await Navigation.PopAsync();
                    }
                };
            }

   

            // a project may have no DOP or satellite alarm ("Off" in the settings): they are edited from their defaults
            m_InitialPDOP = PDOP = (Manager.MySelectedProject.ProjectParameters.Alarms.DOP ?? new DOPAlarmDefinition()).PDOPMax;
            // Setting the properties before any entry exists means no change handler runs for
            // these initial values.
            m_InitialHDOP = HDOP = (Manager.MySelectedProject.ProjectParameters.Alarms.DOP ?? new DOPAlarmDefinition()).HDOPMax;
            MinimumAccuracyMeters = Manager.MySelectedProject.ProjectParameters.Alarms.HorizontalAccuracy.Max;
            // Converts the stored metres to the display unit at 2 decimals; for example, 3.048 m
            // on a feet project gives 3.048 / 0.3048 = 10.
            m_InitialMinimumAccuracy = MinimumAccuracy = Math.Round(MinimumAccuracyMeters / (IsMetric ? 1 : ONE_FEET_IN_METER), 2);

            m_InitialNbSats = NbSats = (Manager.MySelectedProject.ProjectParameters.Alarms.Satellites ?? new SatAlarmDefinition()).Min;

            // The panel shares this page as its context, so entries added to it can resolve the
            // PDOP and HDOP bindings.
            AlarmEntryElements.BindingContext = this;

            // Only the title unit and the allowed range differ between the two branches.
            if (IsMetric)
            {
                m_MinimumAccuracyEntry = new CustomFormNumericEntry
                {
                    Text = m_InitialMinimumAccuracy.ToString(),
                    Title = Language.ProjectDetails_MinimumAccuracy + " (m)",
                    WarningMessage = string.Format(Language.Collecting_Warning_NumAttributeValidityRange, MIN_ACCURACY_METERS, MAX_ACCURACY_METERS),
                    NbDecimals = 2,
                    AutoTrimTrailingZeros = true,
                };
            }
            else
            {
                m_MinimumAccuracyEntry = new CustomFormNumericEntry
                {
                    Text = m_InitialMinimumAccuracy.ToString(),
                    Title = Language.ProjectDetails_MinimumAccuracy + " (ft)",
                    WarningMessage = string.Format(Language.Collecting_Warning_NumAttributeValidityRange, MIN_ACCURACY_FEET, MAX_ACCURACY_FEET),
                    NbDecimals = 2,
                    AutoTrimTrailingZeros = true,
                };
            }

            // The binding is OneWayToSource, so typed text flows into MinimumAccuracy, and through
            // its setter into MinimumAccuracyMeters, while the initial Text comes from the
            // initializer above.
            m_MinimumAccuracyEntry.SetBinding(CustomFormNumericEntry.TextProperty, new Binding(nameof(MinimumAccuracy), BindingMode.OneWayToSource, new ConverterDoubleToCurrentCultureString()));

            // When the project's alarms are locked, every entry is disabled, so none can reach
            // CHANGED.
            m_MinimumAccuracyEntry.IsEnabled = !Manager.MySelectedProject.ProjectParameters.Alarms.Locked;

            // Unparseable or out-of-range text is marked INVALID_AND_CHANGED, which the back
            // action skips. For example, 0.02 is rejected in feet but accepted in metres.
            m_MinimumAccuracyEntry.TextChanged += (sender, e) =>
            {
                var entry = (CustomFormNumericEntry)sender;
                if (!double.TryParse(entry.Text, out var value))
                {
                    entry.Status = CustomFormEntryAbstract.EntryStatusEnum.INVALID_AND_CHANGED;
                    return;
                }

                //if (IsMetric, Value should be between 0.01 and 1000, if not Value should be between 0.03 and 3280.84
                if ((IsMetric && (value < MIN_ACCURACY_METERS || value > MAX_ACCURACY_METERS)) || (!IsMetric && (value < MIN_ACCURACY_FEET || value > MAX_ACCURACY_FEET)))
                {
                    entry.Status = CustomFormEntryAbstract.EntryStatusEnum.INVALID_AND_CHANGED;
                    return;
                }
                // The typed value is compared with the rounded initial display value, so re-typing
                // the same figure leaves the entry UNCHANGED.
                if (value != m_InitialMinimumAccuracy)
                {
                    entry.Status = CustomFormEntryAbstract.EntryStatusEnum.CHANGED;
                    return;
                }
                entry.Status = CustomFormEntryAbstract.EntryStatusEnum.UNCHANGED;

           
            };

            AlarmEntryElements.Children.Add(m_MinimumAccuracyEntry);

            // The picker offers only counts from 4 to 10.
            Collection<int> satsCount = new Collection<int>() { 4, 5, 6, 7, 8, 9, 10 };

            m_NbSatsEntry = new CustomFormPicker()
            {
                Title = Language.ProjectDetails_NbSats
            };
            m_NbSatsEntry.ItemsSource = satsCount;
            // The current minimum is preselected only if it is one of the listed counts.
            m_NbSatsEntry.SelectedItem = satsCount.FirstOrDefault(x => x == m_InitialNbSats);
            m_NbSatsEntry.IsEnabled = !Manager.MySelectedProject.ProjectParameters.Alarms.Locked;
            // Subscribed after the initial selection, so preselecting the current value does not
            // mark the picker as changed.
            m_NbSatsEntry.SelectedIndexChanged += (sender, e) =>
            {
                var entry = (CustomFormPicker)sender;
                // NbSats follows every selection, but it is saved only if the picker ends up
                // CHANGED.
                NbSats = (int)entry.SelectedItem;
                if ((int)entry.SelectedItem != m_InitialNbSats)
                {
                    entry.Status = CustomFormEntryAbstract.EntryStatusEnum.CHANGED;
                    return;
                }
                entry.Status = CustomFormEntryAbstract.EntryStatusEnum.UNCHANGED;
            };
            AlarmEntryElements.Children.Add(m_NbSatsEntry);

            // PDOP and HDOP use the same fixed range, 2 to 10, at 1 decimal.
            m_PDOPEntry = new CustomFormNumericEntry
            {
                Title = Language.ProjectDetails_MaxPDOP,
                WarningMessage = string.Format(Language.Collecting_Warning_NumAttributeValidityRange, 2, 10),
                NbDecimals = 1,
                AutoTrimTrailingZeros = true,
                IsEnabled = !Manager.MySelectedProject.ProjectParameters.Alarms.Locked,
            };
            // The TwoWay binding fills the entry from PDOP and writes edits back through the
            // converter, which uses the current culture.
            m_PDOPEntry.SetBinding(CustomFormNumericEntry.TextProperty,
                nameof(PDOP),
                BindingMode.TwoWay,
                new ConverterDoubleToCurrentCultureString());
            AlarmEntryElements.Children.Add(m_PDOPEntry);

            // Attached after the entry is bound and added to the panel, so loading the initial
            // value does not change its Status.
            m_PDOPEntry.TextChanged += PDOPEntry_Changed;

            m_HDOPEntry = new CustomFormNumericEntry()
            {
                Title = Language.ProjectDetails_MaxHDOP,
                WarningMessage = string.Format(Language.Collecting_Warning_NumAttributeValidityRange, 2, 10),
                NbDecimals = 1,
                AutoTrimTrailingZeros = true,
                IsEnabled = !Manager.MySelectedProject.ProjectParameters.Alarms.Locked,
            };
            m_HDOPEntry.SetBinding(CustomFormNumericEntry.TextProperty,
                nameof(HDOP),
                BindingMode.TwoWay,
                new ConverterDoubleToCurrentCultureString());
            AlarmEntryElements.Children.Add(m_HDOPEntry);

            m_HDOPEntry.TextChanged += HDOPEntry_Changed;
        }

        /// <summary>
        /// Sets the PDOP entry's Status from its text: INVALID_AND_CHANGED when it does not parse
        /// or falls outside 2–10; otherwise UNCHANGED when it equals the snapshot and CHANGED when
        /// it does not. For example, 5.5 from an initial 6 becomes CHANGED.
        /// </summary>
        private void PDOPEntry_Changed(object sender, EventArgs e)
        {
            var entry = (CustomFormNumericEntry)sender;
            // double.TryParse uses the current culture, which matches the converter used by the
            // binding.
            if (!double.TryParse(entry.Text, out var value))
            {
                entry.Status = CustomFormEntryAbstract.EntryStatusEnum.INVALID_AND_CHANGED;
                return;
            }
            if (value < 2 || value > 10)
            {
                entry.Status = CustomFormEntryAbstract.EntryStatusEnum.INVALID_AND_CHANGED;
                return;
            }
            if (value == m_InitialPDOP)
            {
                entry.Status = CustomFormEntryAbstract.EntryStatusEnum.UNCHANGED;
                return;
            }
            entry.Status = CustomFormEntryAbstract.EntryStatusEnum.CHANGED;
        }

        /// <summary>
        /// Mirrors the PDOP handler for HDOP: the same 2–10 range, compared against the HDOP
        /// snapshot.
        /// </summary>
        private void HDOPEntry_Changed(object sender, EventArgs e)
        {
            var entry = (CustomFormNumericEntry)sender;
            if (!double.TryParse(entry.Text, out var value))
            {
                entry.Status = CustomFormEntryAbstract.EntryStatusEnum.INVALID_AND_CHANGED;
                return;
            }
            if (value < 2 || value > 10)
            {
                entry.Status = CustomFormEntryAbstract.EntryStatusEnum.INVALID_AND_CHANGED;
                return;
            }
            if (value == m_InitialHDOP)
            {
                entry.Status = CustomFormEntryAbstract.EntryStatusEnum.UNCHANGED;
                return;
            }
            entry.Status = CustomFormEntryAbstract.EntryStatusEnum.CHANGED;
        }
    }
}
