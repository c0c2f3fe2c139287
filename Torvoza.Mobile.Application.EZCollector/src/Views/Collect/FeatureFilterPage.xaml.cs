/*
 * Builds and runs a page for filtering collected features. The page edits the selected project's
 * FeatureFilter and, on back navigation, applies it and broadcasts the result through
 * MessagingCenter. The user picks who collected a feature, a date range and a form. If the chosen
 * form is the "any" placeholder with ID 0, the page shows a label condition (operator plus text).
 * For a real form it shows an attribute condition: an attribute, an operator that suits its type,
 * and a value control swapped in to match the attribute. The constructor restores the stored
 * filter into the controls. ApplyFilter reads the controls back in the same type-precedence order
 * that SetControlForValue uses to choose them.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Torvoza.Mobile.Application.EZCollector.CustomControls;
using Xamarin.Forms;
using Torvoza.Mobile.Application.EZCollector.DataManagement;
using System.ComponentModel;
using System.Collections.ObjectModel;
using Torvoza.Mobile.Application.EZCollector.Resources;
using Xamarin.CommunityToolkit.Markup;
using static Xamarin.CommunityToolkit.Markup.GridRowsColumns;
using Torvoza.Mobile.Application.EZCollector.Utilities;
using Torvoza.Common.Dictionary;
using Torvoza.Mobile.Application.EZCollector.DataModels;

namespace Torvoza.Mobile.Application.EZCollector.Views.Collect
{
    /// <summary>
    /// Page-level bindings use the page itself as BindingContext, so the Selected* properties below
    /// are the binding sources for the pickers and visibility rules built in the constructor.
    /// </summary>
    public class FeatureFilterPage : ContentPageWithBackIntercept, INotifyPropertyChanged
    {
        /// <summary>
        /// Project-wide manager; every read and write of the current filter, the last filter and
        /// the feature tags goes through its MySelectedProject.
        /// </summary>
        private readonly CollectManager collectManager;
        /// <summary>
        /// Placeholder "any" form with FeatureClassID 0; selecting it switches the page from the
        /// attribute condition to the label condition.
        /// </summary>
        private FeatureDefinition dummyForm;
        /// <summary>
        /// Form picker items: the placeholder first, then the project's feature classes sorted by
        /// name.
        /// </summary>
        private List<FeatureDefinition> listOfForms;
        private FeatureDefinition m_SelectedForm;
        /// <summary>
        /// Attributes of the selected form without metadata, refilled by
        /// Forms_SelectedIndexChanged.
        /// </summary>
        private ObservableCollection<AttributeDefinition> listOfAttributes;
        private AttributeDefinition m_SelectedAttribute;
        /// <summary>
        /// Operators valid for the selected attribute, rebuilt by GetOperatorsForAttribute.
        /// </summary>
        private ObservableCollection<OperatorItem> listOfOperators;
        private OperatorItem m_SelectedOperator;
        /// <summary>
        /// Fixed operator set for label conditions: empty, not empty, equals, not equals and
        /// contains.
        /// </summary>
        private ObservableCollection<OperatorItem> listOfOperatorsForLabel;
        private OperatorItem m_SelectedOperatorForLabel;
        /// <summary>
        /// One shared OperatorItem per ConditionOperator, so a restored filter and the picker lists
        /// refer to the same instances; lookups here need the operator to be one of the ten keys
        /// added in the constructor.
        /// </summary>
        private Dictionary<ConditionOperator, OperatorItem> allOperators;
        /// <summary>
        /// Index of the collected-by segment, stored as the integer value of UserFilterEnum.
        /// </summary>
        private int m_SelectedUserSegment;
        private DateFilterItem m_SelectedDateFilter;
        private List<DateFilterItem> listOfDateFilters;

        private CustomFormPicker attributesPicker;

        /// <summary>
        /// Host whose Content is swapped to whichever value control suits the selected attribute,
        /// or null when no value is needed.
        /// </summary>
        private ContentView valueView;
        private CustomFormTextEntry valueTextEntry;
        private CustomFormNumericEntry valueNumericEntry;
        private CustomFormPicker valuePicker;
        private CustomFormSegmentedControl twoChoiceSegmentedCtrl;
        private CustomFormBooleanSegmentedControl booleanValueSegmentedCtrl;
        private CustomFormDatePicker valueDatePicker;
        private CustomFormTimePicker valueTimePicker;

        /// <summary>
        /// Text entry for the label condition's value, visible only for operators that take a
        /// value.
        /// </summary>
        private CustomFormTextEntry valueForLabelEntry;

        /// <summary>
        /// Each Selected* setter raises PropertyChanged by the same name used in the constructor's
        /// Bind calls, so renaming a property without its string breaks the bindings.
        /// </summary>
        public FeatureDefinition SelectedForm
        {
            get => m_SelectedForm;
            set
            {
                m_SelectedForm = value;
                OnPropertyChanged("SelectedForm");
            }
        }

        public AttributeDefinition SelectedAttribute
        {
            get => m_SelectedAttribute;
            set
            {
                m_SelectedAttribute = value;
                OnPropertyChanged("SelectedAttribute");
            }
        }

        public OperatorItem SelectedOperator
        {
            get => m_SelectedOperator;
            set
            {
                m_SelectedOperator = value;
                OnPropertyChanged("SelectedOperator");
            }
        }

        public OperatorItem SelectedOperatorForLabel
        {
            get => m_SelectedOperatorForLabel;
            set
            {
                m_SelectedOperatorForLabel = value;
                OnPropertyChanged("SelectedOperatorForLabel");
            }
        }

        public int SelectedUserSegment
        {
            get => m_SelectedUserSegment;
            set
            {
                m_SelectedUserSegment = value;
                OnPropertyChanged("SelectedUserSegment");
            }
        }

        public DateFilterItem SelectedDateFilter
        {
            get => m_SelectedDateFilter;
            set
            {
                m_SelectedDateFilter = value;
                OnPropertyChanged("SelectedDateFilter");
            }
        }

        /// <summary>
        /// Marks the numeric value CHANGED whenever the text parses as a double. Unparseable text
        /// is INVALID only under a comparison operator; for example, "" under GT is INVALID, while
        /// "" under EQ keeps its previous status.
        /// </summary>
        void NumericEntry_TextChanged(object sender, EventArgs e)
        {
            var customFormNumericEntry = (CustomFormNumericEntry)sender;
            if (Double.TryParse(customFormNumericEntry.Text, out _))
            {
                customFormNumericEntry.Status = CustomFormEntryAbstract.EntryStatusEnum.CHANGED;
            }
            else if (SelectedOperator.IsGreaterOrLess)
            {
                customFormNumericEntry.Status = CustomFormEntryAbstract.EntryStatusEnum.INVALID;
            }
        }
        

        /// <summary>
        /// Same rule as the numeric entry: a chosen date is CHANGED, and a missing date is INVALID
        /// only when a comparison operator needs one.
        /// </summary>
        void DatePicker_DateSelected(object sender, EventArgs e)
        {
            var customFormDatePicker = (CustomFormDatePicker)sender;
            if (customFormDatePicker.Date.HasValue)
            {
                customFormDatePicker.Status = CustomFormEntryAbstract.EntryStatusEnum.CHANGED;
            }
            else if (SelectedOperator.IsGreaterOrLess)
            {
                customFormDatePicker.Status = CustomFormEntryAbstract.EntryStatusEnum.INVALID;
            }
        }

        /// <summary>
        /// Same rule for the time picker: a set time is CHANGED, and a missing time is INVALID only
        /// under a comparison operator.
        /// </summary>
        void TimePicker_TimeChanged(object sender, EventArgs e)
        {
            var customFormTimePicker = (CustomFormTimePicker)sender;
            if (customFormTimePicker.Time.HasValue)
            {
                customFormTimePicker.Status = CustomFormEntryAbstract.EntryStatusEnum.CHANGED;
            }
            else if (SelectedOperator.IsGreaterOrLess) 
            {
                customFormTimePicker.Status = CustomFormEntryAbstract.EntryStatusEnum.INVALID;
            }
        }
    
       /// <summary>
       /// Order matters here. Lists and value controls are created before Content is built because
       /// the pickers take them as ItemsSource and valueView is assigned during the build. The
       /// stored filter is restored only after the build, since SetControlForValue writes into
       /// valueView.
       /// </summary>
       public FeatureFilterPage()
        {
            collectManager = CollectManager.Instance();

            // FeatureClassID 0 is the sentinel that ApplyFilter and the restore code test to pick
            // label mode over attribute mode.
            dummyForm = new FeatureDefinition { FeatureClassID = 0, Name = Language.Collect_FeatureFilter_Any };
            listOfForms = new List<FeatureDefinition>();
            listOfAttributes = new ObservableCollection<AttributeDefinition>();
            listOfOperators = new ObservableCollection<OperatorItem>();
            // Starts as a None item rather than null, so the value-control handlers can read
            // SelectedOperator.IsGreaterOrLess before the user picks an operator.
            m_SelectedOperator = new OperatorItem(ConditionOperator.None);
            listOfOperatorsForLabel = new ObservableCollection<OperatorItem>();
            m_SelectedOperatorForLabel = new OperatorItem(ConditionOperator.None);
            allOperators = new Dictionary<ConditionOperator, OperatorItem>();

            valueTextEntry = new CustomFormTextEntry { Title = Language.Collect_FeatureFilter_Value };
            valueNumericEntry = new CustomFormNumericEntry { Title = Language.Collect_FeatureFilter_Value, WarningMessage = Language.Collecting_Warning_EmptyAttribute };
            valuePicker = new CustomFormPicker { Title = Language.Collect_FeatureFilter_Value };
            twoChoiceSegmentedCtrl = new CustomFormSegmentedControl { Title = Language.Collect_FeatureFilter_Value };
            booleanValueSegmentedCtrl = new CustomFormBooleanSegmentedControl { Title = Language.Collect_FeatureFilter_Value };
            valueDatePicker = new CustomFormDatePicker { Title = Language.Collect_FeatureFilter_Value, WarningMessage = Language.Collecting_Warning_EmptyAttribute };
            valueTimePicker = new CustomFormTimePicker { Title = Language.Collect_FeatureFilter_Value, WarningMessage = Language.Collecting_Warning_EmptyAttribute };

            Title = Language.Collect_FeatureFilter_Filters;
            BindingContext = this;

            // The placeholder goes first, so SelectedIndex 0 on the form picker selects "any".
            listOfForms.Add(dummyForm);
            foreach (FeatureDefinition fd in collectManager.MySelectedProject.FeatureClassesList.OrderBy(x => x.Name))
            {
                listOfForms.Add(fd);
            }
            SelectedForm = dummyForm;
            // Validation handlers are attached once, here; the same control instances are reused
            // whenever valueView swaps content.
            valueNumericEntry.Invoke(x => x.TextChanged += NumericEntry_TextChanged);
            valueDatePicker.Invoke(x => x.DateSelected += DatePicker_DateSelected);
            valueTimePicker.Invoke(x => x.TimeChanged += TimePicker_TimeChanged);
            listOfDateFilters = GetDateFilterList();
            // Registers each operator once; later lists and restores index into this dictionary
            // instead of creating new items.
            allOperators[ConditionOperator.None] = new OperatorItem(ConditionOperator.None);
            allOperators[ConditionOperator.IsEmpty] = new OperatorItem(ConditionOperator.IsEmpty);
            allOperators[ConditionOperator.IsNotEmpty] = new OperatorItem(ConditionOperator.IsNotEmpty);
            allOperators[ConditionOperator.EQ] = new OperatorItem(ConditionOperator.EQ);
            allOperators[ConditionOperator.NE] = new OperatorItem(ConditionOperator.NE);
            allOperators[ConditionOperator.LT] = new OperatorItem(ConditionOperator.LT);
            allOperators[ConditionOperator.LE] = new OperatorItem(ConditionOperator.LE);
            allOperators[ConditionOperator.GT] = new OperatorItem(ConditionOperator.GT);
            allOperators[ConditionOperator.GE] = new OperatorItem(ConditionOperator.GE);
            allOperators[ConditionOperator.Contains] = new OperatorItem(ConditionOperator.Contains);
            
            // Label conditions offer no ordering comparisons, only emptiness, equality and
            // contains.
            listOfOperatorsForLabel.Add(allOperators[ConditionOperator.IsEmpty]);
            listOfOperatorsForLabel.Add(allOperators[ConditionOperator.IsNotEmpty]);
            listOfOperatorsForLabel.Add(allOperators[ConditionOperator.EQ]);
            listOfOperatorsForLabel.Add(allOperators[ConditionOperator.NE]);
            listOfOperatorsForLabel.Add(allOperators[ConditionOperator.Contains]);

            Content = new StackLayout
            {
                Children =
                {
                    new ScrollView
                    {
                        // The scroll view takes the spare height, so the two buttons in the grid
                        // below stay pinned at the bottom.
                        VerticalOptions = LayoutOptions.FillAndExpand,
                        Content = new StackLayout
                        {
                            Children =
                            {
                                new CustomFormSegmentedControl
                                {
                                    // Segment order Any, Me, OtherUser must match the
                                    // UserFilterEnum numbering, because the bound index is cast to
                                    // and from that enum.
                                    Title = Language.Collect_FeatureFilter_CollectedBy,
                                    ItemsSource = new List<String>
                                    {
                                        Language.Collect_FeatureFilter_Any,
                                        Language.Collect_FeatureFilter_Me,
                                        Language.Collect_FeatureFilter_OtherUser
                                    },
                                    SelectedText = Language.Collect_FeatureFilter_Any
                                }.Bind(CustomFormSegmentedControl.SelectedSegmentProperty, nameof(SelectedUserSegment), BindingMode.TwoWay),
                                new CustomFormPicker
                                {
                                    Title = Language.Collect_FeatureFilter_DateCollected,
                                    ItemsSource = listOfDateFilters,
                                    PropertyToDisplay = "Name",
                                    SelectedIndex = 0
                                }.Bind(CustomFormPicker.SelectedItemProperty, nameof(SelectedDateFilter), BindingMode.TwoWay),
                                new CustomFormPicker
                                {
                                    Title = Language.Collect_FeatureFilter_Form,
                                    ItemsSource = listOfForms,
                                    PropertyToDisplay = "Name",
                                    SelectedIndex = 0
                                }.Bind(CustomFormPicker.SelectedItemProperty, nameof(SelectedForm), BindingMode.Default, null, null, null, null, null).Invoke(x=>x.SelectedIndexChanged += Forms_SelectedIndexChanged),
                                new CustomFormView // FEATURE CLASS CONDITION
                                {
                                    Title = Language.Collect_FeatureFilter_AttributeCondition,
                                    ContentView = new StackLayout
                                    {
                                        Margin = new Thickness(16, 0, 0, 0),
                                        Children =
                                        {
                                            new CustomFormPicker
                                            {
                                                // Changing the attribute clears the value control
                                                // and rebuilds the operator list through
                                                // Attributes_SelectedIndexChanged.
                                                Title = Language.Collect_FeatureFilter_Attribute,
                                                PropertyToDisplay = "Name",
                                                ItemsSource = listOfAttributes
                                            }.Assign(out attributesPicker).Bind(CustomFormPicker.SelectedItemProperty, nameof(SelectedAttribute), BindingMode.Default, null, null, null, null, null).Invoke(x=>x.SelectedIndexChanged += Attributes_SelectedIndexChanged),
                                            new CustomFormPicker
                                            {
                                                Title = Language.Collect_FeatureFilter_Operator,
                                                ItemsSource = listOfOperators,
                                                PropertyToDisplay = "Name",
                                                WarningMessage = Language.Collecting_Warning_EmptyAttribute,
                                                Status = (SelectedOperator == null || SelectedOperator.Operator == ConditionOperator.None) ? CustomFormEntryAbstract.EntryStatusEnum.INVALID : CustomFormEntryAbstract.EntryStatusEnum.UNCHANGED
                                            }.Bind(CustomFormPicker.SelectedItemProperty, nameof(SelectedOperator), BindingMode.Default, null, null, null, null, null).Bind(IsVisibleProperty, nameof(SelectedAttribute), BindingMode.Default, (AttributeDefinition attribute) => attribute != null).Bind(CustomFormEntryAbstract.StatusProperty, nameof(SelectedOperator), BindingMode.Default, (OperatorItem opItem) => (opItem == null  || opItem.Operator == ConditionOperator.None) ? CustomFormEntryAbstract.EntryStatusEnum.INVALID : CustomFormEntryAbstract.EntryStatusEnum.CHANGED, null, null, null, CustomFormEntryAbstract.EntryStatusEnum.UNCHANGED, CustomFormEntryAbstract.EntryStatusEnum.UNCHANGED).Invoke(x=>x.SelectedIndexChanged += Operators_SelectedIndexChanged),
                                            new ContentView().Assign(out valueView)
                                        }
                                    }
                                }.Bind(IsVisibleProperty, nameof(SelectedForm), BindingMode.Default, (FeatureDefinition form) =>   form != null && form != dummyForm),
                                new CustomFormView // LABEL CONDITION
                                {
                                    Title = Language.Collect_FeatureFilter_LabelCondition,
                                    ContentView = new StackLayout
                                    {
                                        Margin = new Thickness(16, 0, 0, 0),
                                        Children =
                                        {
                                            new CustomFormPicker
                                            {
                                                // Label operator picker; its selection drives the
                                                // visibility of valueForLabelEntry through the
                                                // binding below.
                                                Title = Language.Collect_FeatureFilter_Operator,
                                                ItemsSource = listOfOperatorsForLabel,
                                                PropertyToDisplay = "Name"
                                            }.Bind(CustomFormPicker.SelectedItemProperty, nameof(SelectedOperatorForLabel), BindingMode.Default, null, null, null, null, null).Invoke(x=>x.SelectedIndexChanged += OperatorForLabelPicker_SelectedIndexChanged),
                                            new CustomFormTextEntry
                                            {
                                                Title = Language.Collect_FeatureFilter_Value
                                            }.Assign(out valueForLabelEntry).Bind(IsVisibleProperty, nameof(SelectedOperatorForLabel), BindingMode.Default, (OperatorItem opForLabel) => opForLabel != null && opForLabel.Operator != ConditionOperator.None && opForLabel.Operator != ConditionOperator.IsEmpty && opForLabel.Operator != ConditionOperator.IsNotEmpty)
                                        }
                                    }
                                }.Bind(IsVisibleProperty, nameof(SelectedForm), BindingMode.Default, (FeatureDefinition form) => form == null || form == dummyForm)
                            }
                        }
                    },
                    new Grid {
                       ColumnDefinitions = Columns.Define (Star, Star),
                       Children = {
                           new Button
                           {
                               // Shown only if a last filter existed when the page was built; it
                               // does not reappear during the page's lifetime.
                               Margin = new Thickness(20),
                               HorizontalOptions = LayoutOptions.Center,
                               HeightRequest = 50,
                               WidthRequest = 200,
                               CornerRadius = 18,
                               Text = Language.Collect_FeatureFilter_UseLast,
                               FontSize = Device.Idiom == TargetIdiom.Phone ? 14:20,
                               BackgroundColor = Color.LightGray,
                               TextColor = Color.Black,
                               IsVisible = collectManager.MySelectedProject.LastFeatureFilter != null
                           }.Column(0).Invoke(x=>x.Clicked += GetLast_Clicked),
                           new Button
                           {
                               Margin = new Thickness(20),
                               HorizontalOptions = LayoutOptions.Center,
                               HeightRequest = 50,
                               WidthRequest = 200,
                               CornerRadius = 18,
                               Text = Language.Collect_FeatureFilter_Reset,
                               FontSize = Device.Idiom == TargetIdiom.Phone ? 14:20,
                               BackgroundColor = Color.LightGray,
                               TextColor = Color.Black,
                           }.Column(1).Invoke(x=>x.Clicked += Reset_Clicked),
                       }
                   }
                }
            };

            // Restores the stored filter into the controls. A form ID with no match falls back to
            // the placeholder, and the operator goes to either the label picker or the attribute
            // picker depending on whether the form ID is 0.
            FeatureFilterParameters myFilter = collectManager.MySelectedProject.FeatureFilter;
            // Enum to segment index, e.g. UserFilterEnum value 1 selects the second segment, "Me".
            SelectedUserSegment = (int)myFilter.UserFilter;
            SelectedDateFilter = listOfDateFilters.FirstOrDefault(x => x.DateFilter == myFilter.DateFilter);
            SelectedForm = listOfForms.FirstOrDefault(x => x.FeatureClassID == myFilter.FormId) ?? dummyForm;
            SelectedAttribute = SelectedForm?.Attributes.FirstOrDefault(x => x.ID == myFilter.AttributeId);
            if (SelectedForm.FeatureClassID == 0)
            {
                // Label mode: setValue true writes the stored text into the label entry.
                SelectedOperatorForLabel = allOperators[myFilter.Operator];
                SetControlForLabelValue(myFilter.Value, true);
            }
            else
            {
                // Attribute mode: setValue true makes SetControlForValue load the stored value
                // into whichever control it shows.
                SelectedOperator = allOperators[myFilter.Operator];
                SetControlForValue(myFilter.Value, true);
            }

            EnableBackButtonOverride = true;
            if (EnableBackButtonOverride)
            {
                // Back navigation applies the filter first, so the receivers get their message
                // before the page leaves; the pop itself is skipped on UWP.
                CustomBackButtonAction = async () =>
                {
                    ApplyFilter();

                    if (Device.RuntimePlatform != "UWP")
                    {
                        await Navigation.PopAsync();
                    }
                };
            }
        }

        /// <summary>
        /// Clears first so attributes of the previous form never linger; attributes with metadata
        /// are left out of the picker.
        /// </summary>
        private void Forms_SelectedIndexChanged(object sender, EventArgs e)
        {
            listOfAttributes.Clear();
            if (SelectedForm != null)
            {
                foreach (AttributeDefinition attr in SelectedForm.Attributes)
                {
                    if (!attr.HasMetadata)
                    {
                        listOfAttributes.Add(attr);
                    }
                }
            }
        }

        /// <summary>
        /// Drops the old value control because its type may not fit the new attribute; a new one
        /// appears once an operator is chosen.
        /// </summary>
        private void Attributes_SelectedIndexChanged(object sender, EventArgs e)
        {
            valueView.Content = null;
            GetOperatorsForAttribute(SelectedAttribute);
        }

        /// <summary>
        /// setValue stays false, so only the control is chosen or hidden for the new operator;
        /// whatever the control already holds is kept rather than overwritten by the stored value.
        /// </summary>
        private void Operators_SelectedIndexChanged(object sender, EventArgs e)
        {
            SetControlForValue(collectManager.MySelectedProject.FeatureFilter.Value);
        }

        /// <summary>
        /// With setValue false SetControlForLabelValue changes nothing; the label value entry's
        /// visibility already follows SelectedOperatorForLabel through its binding.
        /// </summary>
        private void OperatorForLabelPicker_SelectedIndexChanged(object sender, EventArgs e)
        {
            SetControlForLabelValue(collectManager.MySelectedProject.FeatureFilter.Value);
        }

        /// <summary>
        /// Chooses the value control for SelectedAttribute, trying the kinds in a fixed order:
        /// bool, media, free text, free number, domain picker, two-choice text, date, then time.
        /// The first match wins, and ApplyFilter tests the same order to read the value back, so
        /// both must change together. Any operator that takes a value requires SelectedAttribute to
        /// be set.
        /// </summary>
        private void SetControlForValue(object valueObject, bool setValue = false)
        {
            // Operators such as IsEmpty need no value, so the value area is hidden.
            if (SelectedOperator == null || SelectedOperator.NoValueNeeded)
            {
                valueView.Content = null;
                return;
            }

            // Bool is checked before everything else, so a bool attribute always uses the
            // segmented yes/no control.
            if (SelectedAttribute.Bool != null)
            {
                valueView.Content = booleanValueSegmentedCtrl;
                if (setValue && valueObject != null && valueObject is bool)
                {
                    bool isTrue = (bool)valueObject;
                    booleanValueSegmentedCtrl.IsTrue = isTrue;
                }
                return;
            }

            // Picture, video and sound attributes only get emptiness operators, so no value
            // control is shown.
            if (SelectedAttribute.Picture != null || SelectedAttribute.Video != null || SelectedAttribute.Sound != null)
            {
                valueView.Content = null;
                return;
            }

            // Free text without a domain uses a plain entry; a stored non-string value is ignored.
            if (!SelectedAttribute.HasDataDomain && SelectedAttribute.Text != null)
            {
                valueView.Content = valueTextEntry;
                if (setValue && valueObject != null)
                {
                    string txtValue = valueObject as string;
                    if (txtValue != null)
                    {
                        valueTextEntry.Text = txtValue;
                    }
                }
                return;
            }

            // Free numbers use the numeric entry. The stored double is written with ToString and
            // parsed back in ApplyFilter with Double.TryParse, both under the current culture.
            if (!SelectedAttribute.HasDataDomain && SelectedAttribute.Double != null)
            {
                valueView.Content = valueNumericEntry;
                if (setValue && valueObject != null && valueObject is double)
                {
                    double numValue = (double)valueObject;
                    valueNumericEntry.Text = numValue.ToString();
                }
                // Recomputes status each time the control is shown: INVALID only when a comparison
                // operator has no parseable number, otherwise it returns to UNCHANGED.
                if (SelectedOperator.IsGreaterOrLess && !Double.TryParse(valueNumericEntry.Text, out _))
                {
                    valueNumericEntry.Status = CustomFormEntryAbstract.EntryStatusEnum.INVALID;
                }
                else
                {
                    valueNumericEntry.Status = CustomFormEntryAbstract.EntryStatusEnum.UNCHANGED;
                }
                return;
            }

            // Domain-restricted attributes that are not two-choice text use a picker. The source
            // is the external choice list if it is non-empty, else the text domain, else the
            // numeric domain.
            if (SelectedAttribute.HasDataDomain && !(SelectedAttribute.Text?.Boolean ?? false))
            {
                valueView.Content = valuePicker;
                // External choices display their Label, but the filter stores and matches their
                // Value string.
                if (SelectedAttribute.Text?.ExternalChoiceList != null && SelectedAttribute.Text.ExternalChoiceList.Count > 0)
                {
                    valuePicker.ItemsSource = SelectedAttribute.Text.ExternalChoiceList;
                    valuePicker.PropertyToDisplay = "Label";
                    if (setValue && valueObject != null)
                    {
                        string txtValue = valueObject as string;
                        if (txtValue != null)
                        {
                            // FirstOrDefault leaves the picker empty when the stored value is no
                            // longer among the choices.
                            valuePicker.SelectedItem = SelectedAttribute.Text.ExternalChoiceList.FirstOrDefault(x => x.Value == txtValue);
                        }
                    }
                }
                else if (SelectedAttribute.Text?.DataDomain != null && SelectedAttribute.Text.DataDomain.Count > 0)
                {
                    valuePicker.ItemsSource = SelectedAttribute.Text.DataDomain;
                    if (setValue && valueObject != null)
                    {
                        string txtValue = valueObject as string;
                        if (txtValue != null)
                        {
                            valuePicker.SelectedItem = SelectedAttribute.Text.DataDomain.FirstOrDefault(x => x == txtValue);
                        }
                    }
                }
                else if (SelectedAttribute.Double?.DataDomain != null && SelectedAttribute.Double.DataDomain.Count > 0)
                {
                    valuePicker.ItemsSource = SelectedAttribute.Double.DataDomain;
                    if (setValue && valueObject != null && valueObject is double)
                    {
                        double numValue = (double)valueObject;
                        valuePicker.SelectedItem = SelectedAttribute.Double.DataDomain.FirstOrDefault(x => x == numValue);
                    }
                }
                return;
            }

            // Text domains flagged Boolean show their entries as two segments, defaulting to the
            // first entry before any stored value is applied.
            if (SelectedAttribute.HasDataDomain && SelectedAttribute.Text != null && SelectedAttribute.Text.Boolean)
            {
                valueView.Content = twoChoiceSegmentedCtrl;
                twoChoiceSegmentedCtrl.ItemsSource = SelectedAttribute.Text.DataDomain;
                if (SelectedAttribute.Text.DataDomain.Count > 0)
                {
                    twoChoiceSegmentedCtrl.SelectedText = SelectedAttribute.Text.DataDomain[0];
                }

                if (setValue && valueObject != null)
                {
                    string txtValue = valueObject as string;
                    if (txtValue != null)
                    {
                        // A stored text missing from the domain sets SelectedText to null,
                        // replacing the default first entry.
                        twoChoiceSegmentedCtrl.SelectedText = SelectedAttribute.Text.DataDomain.FirstOrDefault(x => x == txtValue);
                    }
                }
                return;
            }

            // ApplyFilter stores the date as a boxed DateTime?; a set date boxes to DateTime and
            // passes this check, while an empty one boxes to null and is skipped.
            if (SelectedAttribute.Date != null)
            {
                valueView.Content = valueDatePicker;
                if (setValue && valueObject != null && valueObject is DateTime)
                {
                    DateTime date = (DateTime)valueObject;
                    valueDatePicker.Date = date;
                }
                // Missing dates are INVALID only under LT, LE, GT or GE; otherwise the status is
                // reset to UNCHANGED.
                if (SelectedOperator.IsGreaterOrLess && !valueDatePicker.Date.HasValue)
                {
                    valueDatePicker.Status = CustomFormEntryAbstract.EntryStatusEnum.INVALID;
                }
                else
                {
                    valueDatePicker.Status = CustomFormEntryAbstract.EntryStatusEnum.UNCHANGED;
                }
                return;
            }

            // Same handling as dates, using TimeSpan; a stored empty time boxes to null and leaves
            // the picker untouched.
            if (SelectedAttribute.Time != null)
            {
                valueView.Content = valueTimePicker;
                if (setValue && valueObject != null && valueObject is TimeSpan)
                {
                    TimeSpan time = (TimeSpan)valueObject;
                    valueTimePicker.Time = time;
                }
                if (SelectedOperator.IsGreaterOrLess && !valueTimePicker.Time.HasValue)
                {
                    valueTimePicker.Status = CustomFormEntryAbstract.EntryStatusEnum.INVALID;
                }
                else
                {
                    valueTimePicker.Status = CustomFormEntryAbstract.EntryStatusEnum.UNCHANGED;
                }
            }
        }

        /// <summary>
        /// Only writes the label text when setValue is true and the value is a string; otherwise
        /// the entry keeps what it holds.
        /// </summary>
        private void SetControlForLabelValue(object valueObject, bool setValue = false)
        {
            if (setValue)
            {
                string txtValue = valueObject as string;
                if (txtValue != null)
                {
                    valueForLabelEntry.Text = txtValue;
                }
            }
        }

        /// <summary>
        /// Resets the visible selections and the stored filter, then notifies listeners and closes
        /// the page. LastFeatureFilter is left as it is, so "use last" can still bring back the
        /// previous filter.
        /// </summary>
        private void Reset_Clicked(object sender, EventArgs e)
        {
            SelectedUserSegment = 0;
            SelectedAttribute = null;
            SelectedForm = dummyForm;
            SelectedDateFilter = listOfDateFilters[0];
            SelectedOperatorForLabel = allOperators[ConditionOperator.None];
            collectManager.MySelectedProject.FeatureFilter.Reset();
            MessagingCenter.Send(this, "FeaturesFilterIsReset");
            Navigation.PopAsync();
        }

        /// <summary>
        /// Mirrors the constructor's restore but reads LastFeatureFilter. The filter is only
        /// written back to the project when the page is left through the back action.
        /// </summary>
        private void GetLast_Clicked(object sender, EventArgs e)
        {
            FeatureFilterParameters lastFilter = collectManager.MySelectedProject.LastFeatureFilter;
            if (lastFilter != null)
            {
                SelectedUserSegment = (int)lastFilter.UserFilter;
                SelectedDateFilter = listOfDateFilters.FirstOrDefault(x => x.DateFilter == lastFilter.DateFilter);
                SelectedForm = listOfForms.FirstOrDefault(x => x.FeatureClassID == lastFilter.FormId) ?? dummyForm;
                SelectedAttribute = SelectedForm?.Attributes.FirstOrDefault(x => x.ID == lastFilter.AttributeId);
                if (SelectedForm.FeatureClassID == 0)
                {
                    SelectedOperatorForLabel = allOperators[lastFilter.Operator];
                    SetControlForLabelValue(lastFilter.Value, true);
                }
                else
                {
                    SelectedOperator = allOperators[lastFilter.Operator];
                    SetControlForValue(lastFilter.Value, true);
                }
            }
        }

        /// <summary>
        /// Copies the controls into the project's FeatureFilter, then either signals a reset or
        /// computes and broadcasts the matching features. Form ID 0 means a label filter; any other
        /// ID means an attribute filter on that form.
        /// </summary>
        private void ApplyFilter()
        {
            FeatureFilterParameters myFilter = collectManager.MySelectedProject.FeatureFilter;
            // Inverse of the constructor's cast: segment index 2 becomes UserFilterEnum value 2.
            myFilter.UserFilter = (UserFilterEnum)SelectedUserSegment;
            myFilter.DateFilter = SelectedDateFilter.DateFilter;            
            // Falls back to the placeholder's ID 0 when no form is selected, which selects the
            // label branch below.
            myFilter.FormId = SelectedForm?.FeatureClassID ?? dummyForm.FeatureClassID;

            if (myFilter.FormId != 0) // Feature class filter
            {
                // With no attribute or operator picked, these become 0 and None instead of keeping
                // stale values.
                myFilter.AttributeId = SelectedAttribute?.ID ?? 0;
                myFilter.Operator = SelectedOperator?.Operator ?? ConditionOperator.None;
                
                // Value is read from the control that SetControlForValue showed, tested in the
                // same order; with no attribute the previous Value stays in the filter.
                if (SelectedAttribute != null)
                {
                    if (SelectedAttribute.Bool != null)
                    {
                        myFilter.Value = booleanValueSegmentedCtrl.IsTrue;
                    }
                    else if (SelectedAttribute.Picture != null || SelectedAttribute.Video != null || SelectedAttribute.Sound != null)
                    {
                        myFilter.Value = null;
                    }
                    else if (!SelectedAttribute.HasDataDomain && SelectedAttribute.Text != null)
                    {
                        myFilter.Value = valueTextEntry.Text;
                    }
                    else if (!SelectedAttribute.HasDataDomain && SelectedAttribute.Double != null)
                    {
                        // Unparseable or empty numeric text stores null, e.g. "abc" gives null and
                        // "3.5" gives 3.5.
                        if (Double.TryParse(valueNumericEntry.Text, out _))
                        {
                            myFilter.Value = Double.Parse(valueNumericEntry.Text);
                        }
                        else
                        {
                            myFilter.Value = null;
                        }
                    }
                    else if (SelectedAttribute.HasDataDomain && !(SelectedAttribute.Text?.Boolean ?? false))
                    {
                        if (SelectedAttribute.Text?.ExternalChoiceList != null && SelectedAttribute.Text.ExternalChoiceList.Count > 0)
                        {
                            // External choices store the item's Value string, matching the lookup
                            // SetControlForValue uses on restore.
                            ExternalChoiceItem eci = (ExternalChoiceItem)valuePicker.SelectedItem;
                            myFilter.Value = eci?.Value;
                        }
                        else if (SelectedAttribute.Text?.DataDomain != null && SelectedAttribute.Text.DataDomain.Count > 0)
                        {
                            myFilter.Value = valuePicker.SelectedItem;
                        }
                        else if ( SelectedAttribute.Double?.DataDomain != null && SelectedAttribute.Double.DataDomain.Count > 0)
                        {
                            myFilter.Value = valuePicker.SelectedItem;
                        }
                    }
                    else if (SelectedAttribute.HasDataDomain && SelectedAttribute.Text != null && SelectedAttribute.Text.Boolean)
                    {
                        myFilter.Value = twoChoiceSegmentedCtrl.SelectedText;
                    }
                    else if (SelectedAttribute.Date != null)
                    {
                        // Stores the nullable date boxed; see the restore check in
                        // SetControlForValue.
                        myFilter.Value = valueDatePicker.Date;
                    }
                    else if (SelectedAttribute.Time != null)
                    {
                        myFilter.Value = valueTimePicker.Time;
                    }
                }
            }
            else if (myFilter.FormId == 0) // Feature label filter
            {
                // Label filters have no attribute; Value is written only when an operator was
                // chosen, so choosing None keeps the previous Value.
                myFilter.AttributeId = 0;
                myFilter.Operator = SelectedOperatorForLabel.Operator;
                if (SelectedOperatorForLabel.Operator != ConditionOperator.None)
                {
                    myFilter.Value = valueForLabelEntry.Text;
                }
            }

            // Only non-reset filters are remembered as the last filter, as a new
            // FeatureFilterParameters built from the current one.
            if (!myFilter.IsReset)
            {
                collectManager.MySelectedProject.LastFeatureFilter = new FeatureFilterParameters(myFilter);
            }

            if (myFilter.IsReset)
            {
                MessagingCenter.Send(this, "FeaturesFilterIsReset");
            }
            else
            {
                // Runs the filter over the project's tag collection and sends the matching
                // features to subscribers of "FeaturesFiltered".
                List<FeatureItem> filteredFeatures = FeatureFilterUtility.ApplyFilter(collectManager.MySelectedProject.TagCollection, myFilter);
                MessagingCenter.Send<FeatureFilterPage, IEnumerable<FeatureItem>>(this, "FeaturesFiltered", filteredFeatures);
            }
        }

        /// <summary>
        /// Builds the operator list for one attribute. Bool gets only EQ and NE; media gets only
        /// IsEmpty and IsNotEmpty; free text adds Contains; free numbers, dates and times add LT,
        /// LE, GT and GE. For example, an integer-free numeric field yields IsEmpty, IsNotEmpty,
        /// EQ, NE, LT, LE, GT, GE.
        /// </summary>
        private void GetOperatorsForAttribute(AttributeDefinition attributeDef)
        {
            // Cleared even for a null attribute, so the hidden operator picker never keeps the
            // previous attribute's choices.
            listOfOperators.Clear();
            if (attributeDef == null)
            {
                return;
            }
            if (attributeDef.Bool == null) // bool attributes cannot be filtered on empty/not empty
            {
                listOfOperators.Add(allOperators[ConditionOperator.IsEmpty]);
                listOfOperators.Add(allOperators[ConditionOperator.IsNotEmpty]);
            }
            if (attributeDef.Picture != null || attributeDef.Video != null || attributeDef.Sound != null)
            {
                return;
            }
            listOfOperators.Add(allOperators[ConditionOperator.EQ]);
            listOfOperators.Add(allOperators[ConditionOperator.NE]);
            // && binds tighter than ||: this reads as (numeric without domain) or date or time.
            // The later checks read SelectedAttribute, which is the argument passed by the single
            // caller.
            if (SelectedAttribute.HasDouble && !SelectedAttribute.HasDataDomain || SelectedAttribute.Date != null || SelectedAttribute.Time != null)
            {
                listOfOperators.Add(allOperators[ConditionOperator.LT]);
                listOfOperators.Add(allOperators[ConditionOperator.LE]);
                listOfOperators.Add(allOperators[ConditionOperator.GT]);
                listOfOperators.Add(allOperators[ConditionOperator.GE]);
            }
            if (SelectedAttribute.Text != null && !SelectedAttribute.HasDataDomain)
            {
                listOfOperators.Add(allOperators[ConditionOperator.Contains]);
            }
        }

        /// <summary>
        /// Index 0 must stay Any, because Reset_Clicked and the picker's initial SelectedIndex 0
        /// both rely on it being the no-date-restriction entry.
        /// </summary>
        private List<DateFilterItem> GetDateFilterList()
        {
            return new List<DateFilterItem>
            {
                new DateFilterItem { Name=Language.Collect_FeatureFilter_Any, DateFilter=DateFilterEnum.Any},
                new DateFilterItem { Name=Language.Collect_FeatureFilter_ThisYear, DateFilter=DateFilterEnum.ThisYear},
                new DateFilterItem { Name=Language.Collect_FeatureFilter_ThisMonth, DateFilter=DateFilterEnum.ThisMonth},
                new DateFilterItem { Name=Language.Collect_FeatureFilter_LastWeek, DateFilter=DateFilterEnum.LastWeek},
                new DateFilterItem { Name=Language.Collect_FeatureFilter_ThisWeek, DateFilter=DateFilterEnum.ThisWeek},
                new DateFilterItem { Name=Language.Collect_FeatureFilter_Yesterday, DateFilter=DateFilterEnum.Yesterday},
                new DateFilterItem { Name=Language.Collect_FeatureFilter_Today, DateFilter=DateFilterEnum.Today}
            };
        }
    }
}
