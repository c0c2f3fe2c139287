/*
 * Wraps a numeric entry in a form field that cleans input while it is typed and formats it when
 * focus leaves. Every inner TextChanged goes through EntryTextChanged. That handler either
 * rewrites the inner text, which raises TextChanged again with the corrected value, or accepts the
 * text, copies it to Text and raises the control's own TextChanged. Setting Text from outside
 * flows back into the inner entry through OnPropertyChanged. Status changes recolor the entry.
 */
using System;
using System.Globalization;

using Xamarin.Forms;

namespace Torvoza.Mobile.Application.EZCollector.CustomControls
{
    public class CustomFormNumericEntry : CustomFormEntryAbstract
    {
        #region Bindable Properties

        public static readonly BindableProperty TextProperty =
        BindableProperty.Create("Text", typeof(string), typeof(CustomFormNumericEntry), string.Empty);
        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public static readonly BindableProperty KeyboardProperty =
        BindableProperty.Create("Keyboard", typeof(Keyboard), typeof(CustomFormNumericEntry),
          Keyboard.Numeric);
        public Keyboard Keyboard
        {
            get { return (Keyboard)GetValue(KeyboardProperty); }
            set { SetValue(KeyboardProperty, value); }
        }

        /// <summary>
        /// Number of decimals FormatText rounds or pads to. A value of 0 also makes a typed
        /// trailing decimal separator get dropped, and a negative value is reset to 0 the next time
        /// FormatText parses a number.
        /// </summary>
        public static readonly BindableProperty NbDecimalsProperty =
        BindableProperty.Create("NbDecimals", typeof(int), typeof(CustomFormNumericEntry), 0);
        public int NbDecimals
        {
            get { return (int)GetValue(NbDecimalsProperty); }
            set { SetValue(NbDecimalsProperty, value); }
        }

        /// <summary>
        /// When true, FormatText drops trailing zeros after formatting, so 3.50 becomes 3.5 with
        /// NbDecimals 2.
        /// </summary>
        public static readonly BindableProperty AutoTrimTrailingZerosProperty =
        BindableProperty.Create("AutoTrimTrailingZeros", typeof(bool), typeof(CustomFormNumericEntry), false);
        public bool AutoTrimTrailingZeros
        {
            get { return (bool)GetValue(AutoTrimTrailingZerosProperty); }
            set { SetValue(AutoTrimTrailingZerosProperty, value); }
        }

        /// <summary>
        /// When false, typed text is not copied to Text and FormatText leaves the entry alone.
        /// TextChanged is still raised.
        /// </summary>
        public static readonly BindableProperty PropagateTextEntryChangesProperty =
            BindableProperty.Create(nameof(PropagateTextEntryChanges), typeof(bool), typeof(CustomFormNumericEntry), true);
        public bool PropagateTextEntryChanges
        {
            get { return (bool)GetValue(PropagateTextEntryChangesProperty); }
            set { SetValue(PropagateTextEntryChangesProperty, value); }
        }

        #endregion Bindable Properties

        #region Events

        public event EventHandler TextChanged;

        public event EventHandler TextCompleted;

        public event EventHandler TextUnfocused;

        #endregion Events

        private readonly CustomNumericEntry _contentEntry;
        /// <summary>
        /// Holds the args of the latest inner text change, stored before any filtering. It is
        /// passed on with TextUnfocused and stays null until the first change.
        /// </summary>
        private TextChangedEventArgs lastTextChangedEventArgs;

        #region Constructors

        public CustomFormNumericEntry() : base()
        {
            _contentEntry = new CustomNumericEntry()
            {
                Text = string.Empty,
                TextColor = Color.Gray,
                FontSize = Device.Idiom == TargetIdiom.Phone ? 16 : 22.4,
                Keyboard = Keyboard.Numeric,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            _contentEntry.TextChanged += EntryTextChanged;
            _contentEntry.Completed += ContentEntry_Completed;
            _contentEntry.Unfocused += ContentEntry_Unfocused;

            Children.Add(_contentEntry);

            Children.Add(WarningLabel);
        }

        #endregion Constructors

        #region Events handlers

        private void EntryTextChanged(object sender, TextChangedEventArgs e)
        {
            lastTextChangedEventArgs = e;
            // Runs only when the culture's decimal separator differs from the invariant ".", and
            // the text is longer than one character and contains ".". Each "." is then swapped for
            // the culture separator, so "1.5" becomes "1,5" under a comma culture.
            if ((e.NewTextValue.Length > 1) && (CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator != CultureInfo.InvariantCulture.NumberFormat.NumberDecimalSeparator) && e.NewTextValue.Contains(CultureInfo.InvariantCulture.NumberFormat.NumberDecimalSeparator))
            {
                var textInAGoodFormatedDotted = e.NewTextValue.Replace(CultureInfo.InvariantCulture.NumberFormat.NumberDecimalSeparator, CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);

                // check double point entry on a Number (android chinese keyboard user problem for the moment)
                if (textInAGoodFormatedDotted.Split(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator.ToCharArray()).Length - 1 > 1)
                {
                    // remove the last point in entry when is more than 2 
                    int index = textInAGoodFormatedDotted.IndexOf(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator,
                                             textInAGoodFormatedDotted.IndexOf(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator) + 1);
                    // Cuts the text at the second separator. For example, "1,2.3" is converted to
                    // "1,2,3" and then cut to "1,2". The assignment re-enters this handler with
                    // the shortened value.
                    _contentEntry.Text = (textInAGoodFormatedDotted.Substring(0, index));
                }
                else
                {
                    // Re-enters this handler with the converted text, which holds no "." now and
                    // so falls to the later checks.
                    _contentEntry.Text = textInAGoodFormatedDotted;
                }
            }
            else if ((NbDecimals == 0) && (e.NewTextValue.EndsWith(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator)))
            {
                // When no decimals are allowed, the separator is removed, so "12." typed in a "."
                // culture becomes "12".
                _contentEntry.Text = (e.NewTextValue.Replace(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator, string.Empty));
            }
            // only user tries to enter a Numeric double type in alphanumeric keyboard and formating is okay and decimal separator th same on device culture and invariantCulture
            else if ((e.NewTextValue != string.Empty) && e.NewTextValue != "-" && !double.TryParse(e.NewTextValue, out _))
            {
                // Text that does not parse as a double is rejected, but "" and a lone "-" pass so
                // the user can clear the field or start a negative number. A rejected edit reverts
                // to the old text if that text parses, and otherwise to empty.
                if (double.TryParse(e.OldTextValue, out _))
                {
                    _contentEntry.Text = e.OldTextValue;
                }
                else
                {
                    _contentEntry.Text = string.Empty;
                }
            }
            else
            {
                // Only accepted text reaches this point. The equality check in OnPropertyChanged
                // keeps the inner entry from being rewritten with its own value.
                if (PropagateTextEntryChanges)
                {
                    Text = _contentEntry.Text;
                }
                TextChanged?.Invoke(this, e);
            }
        }

        void ContentEntry_Unfocused(object sender, FocusEventArgs e)
        {
            CustomNumericEntry entry = (CustomNumericEntry)sender;
            if (PropagateTextEntryChanges)
            {
                // Assigning the formatted text raises TextChanged again, and that pass stores the
                // formatted value in Text.
                entry.Text = FormatText(entry.Text);
            }
            // Subscribers get the args of the last text change, not the focus args, and these may
            // be null. Focus then moves to this control.
            TextUnfocused?.Invoke(this, lastTextChangedEventArgs);
            this.Focus();
        }

        void ContentEntry_Completed(object sender, System.EventArgs e)
        {
            this.TextCompleted?.Invoke(this, e);
        }

        #endregion Events handlers

        #region Methods

        public void FormatText()
        {
            if (PropagateTextEntryChanges)
            {
                _contentEntry.Text = FormatText(_contentEntry.Text); 
            }
        }

        private string FormatText(string InputText)
        {
            string r = InputText.Trim();
            double dbl;
            // Text that does not parse is returned trimmed but otherwise unchanged.
            if (double.TryParse(r, out dbl))
            {
                if (NbDecimals < 0)
                {
                    NbDecimals = 0; 
                }
                // The fixed-point format rounds or pads: 3.456 with NbDecimals 2 gives "3.46", and
                // 3 gives "3.00".
                r = string.Format("{0:F" + NbDecimals + "}", dbl);
                if (AutoTrimTrailingZeros)
                {
                    // Picks the smallest decimal count that loses nothing. For 3.5 with NbDecimals
                    // 2, dec 0 gives 3.5 % 1 = 0.5 and dec 1 gives 35 % 1 = 0, so the result is
                    // "3.5". If no count below NbDecimals works, the padded form stays.
                    for (int dec = 0; dec < NbDecimals; dec++)
                    {
                        if ((dbl*Math.Pow(10, dec))%1 == 0)
                        {
                            r = string.Format("{0:F" + dec + "}", dbl);     
                            break;
                        }
                    }
                }
            }
            return r;
        }

        #endregion Methods

        #region Functions override

        public override void FocusEntry()
        {
            base.FocusEntry();
            _contentEntry?.Focus();
        }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName == StatusProperty.PropertyName)
            {
                // Unchanged values show gray and changed ones black. Both invalid states add a
                // translucent red background, and any other status makes it transparent.
                if (Status == EntryStatusEnum.UNCHANGED || Status == EntryStatusEnum.INVALID)
                {
                    _contentEntry.TextColor = Color.Gray; 
                }
                else if (Status == EntryStatusEnum.CHANGED  || Status == EntryStatusEnum.INVALID_AND_CHANGED)
                {
                    _contentEntry.TextColor = Color.Black; 
                }

                if (Status == EntryStatusEnum.INVALID || Status == EntryStatusEnum.INVALID_AND_CHANGED)
                {
                    _contentEntry.BackgroundColor = Color.FromHex("#33FF3333"); 
                }
                else
                {
                    _contentEntry.BackgroundColor = Color.Transparent; 
                }
            }
            else if (propertyName == CustomFormNumericEntry.TextProperty.PropertyName)
            {
                // Comparing first means the inner entry is not rewritten when Text was just copied
                // from it. A null Text shows as empty.
                if (_contentEntry.Text != Text)
                {
                    _contentEntry.Text = Text ?? string.Empty; 
                }
            }
            else if (propertyName == CustomFormNumericEntry.KeyboardProperty.PropertyName)
            {
                _contentEntry.Keyboard = Keyboard; 
            } 
        }

        public override void ClearAllEventHandlers()
        {
            if (TextChanged != null)
            {
                // Removes each delegate from TextChanged and then from TextCompleted, looping over
                // a copy of each invocation list.
                foreach (EventHandler del in TextChanged?.GetInvocationList())
                {
                    TextChanged -= del;
                }
            }

            if (TextCompleted != null)
            {
                foreach (EventHandler del in TextCompleted?.GetInvocationList())
                {
                    TextCompleted -= del;
                }
            }
        }

        #endregion Functions override
    }
}
