/*
 * Integer stepper control: a numeric Entry plus minus and plus round buttons on one row, with the
 * inherited warning label below. Value is the single point of truth. Both button commands and the
 * Entry's TextChanged handler write to Value, and OnPropertyChanged reacts to every Value change.
 * It recomputes Status against a baseline value and the Minimum–Maximum range, syncs the Entry
 * text and colours it. The baseline is taken when the binding context is first set or on the first
 * Value change, whichever comes first.
 */
using System.Windows.Input;
using FFImageLoading.Svg.Forms;
using Xamarin.Forms;

namespace Torvoza.Mobile.Application.EZCollector.CustomControls
{
    public class CustomFormStepper : CustomFormEntryAbstract
    {
        public static readonly BindableProperty ValueProperty = BindableProperty.Create(nameof(Value), typeof(int), typeof(CustomFormStepper), default(int), BindingMode.TwoWay);
        public static readonly BindableProperty MinimumProperty = BindableProperty.Create(nameof(Minimum), typeof(int), typeof(CustomFormStepper), default(int));
        public static readonly BindableProperty MaximumProperty = BindableProperty.Create(nameof(Maximum), typeof(int), typeof(CustomFormStepper), 10);
        public static readonly BindableProperty StepProperty = BindableProperty.Create(nameof(Step), typeof(int), typeof(CustomFormStepper), 1);

        public int Value
        {
            get => (int)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }
        public int Minimum
        {
            get => (int)GetValue(MinimumProperty);
            set => SetValue(MinimumProperty, value);
        }
        public int Maximum
        {
            get => (int)GetValue(MaximumProperty);
            set => SetValue(MaximumProperty, value);
        }
        public int Step
        {
            get => (int)GetValue(StepProperty);
            set => SetValue(StepProperty, value);
        }
        public ICommand PlusCommand { get; set; }
        public ICommand MinusCommand { get; set; }
        readonly RoundButtonSvg _minusButton;
        readonly RoundButtonSvg _plusButton;
        readonly Entry _valueEntry;

        public CustomFormStepper()
        {
            StackLayout firstLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                MinimumHeightRequest = 40,
                Margin = 0
            };

            // Steps down to the next multiple of Step below Value, clamped at Minimum. Value is
            // first rounded up to a multiple and Step is then subtracted. With Step 5, Value 7
            // rounds to 10 and becomes 5, and Value 10 becomes 5. With Minimum 0, Value 3 gives 0.
            // Step is a divisor here, so it must not be zero.
            MinusCommand = new Command(() =>
            {
                int rounded = (Value % Step == 0) ? Value : (Value - Value % Step + Step);

                Value = (rounded - Step < Minimum) ? Minimum : rounded - Step;
            });

            // Steps up to the next multiple of Step above Value, clamped at Maximum. With Step 5
            // and Maximum 10, Value 7 rounds down to 5 and becomes 10. With Step 3, Value 9 would
            // give 12, so it becomes 10.
            PlusCommand = new Command(() =>
            {
                int roundedDown = Value - (Value % Step);

                Value = (roundedDown + Step > Maximum) ? Maximum : roundedDown + Step;
            });

            _valueEntry = new Entry
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Start,
                TextColor = Color.LightGray
            };
            _valueEntry.Keyboard = Keyboard.Numeric;
            // Seeds the text with the current Value when the control is constructed.
            _valueEntry.Text = Value.ToString();
            _valueEntry.TextChanged += (sender, e) =>
            {
                int entryValue;

                // Text that does not parse, such as an empty field or a lone "-", only adds the
                // invalid flag and leaves Value as it was.
                if (int.TryParse(e.NewTextValue, out entryValue))
                {
                    // A new number goes through Value, which raises OnPropertyChanged. The same
                    // number typed differently, such as "07" when Value is 7, leaves Value
                    // unchanged, so the handler is called directly to normalise the text and
                    // status.
                    if (entryValue != Value)
                    {
                        Value = entryValue;
                    }
                    else
                    {
                        OnPropertyChanged(ValueProperty.PropertyName);
                    }
                }
                else
                {
                    Status |= EntryStatusEnum.INVALID;
                }
            };


            firstLayout.Children.Add(_valueEntry);

            _minusButton = new RoundButtonSvg
            {
                WidthRequest = 30,
                HeightRequest = 30,
                SvgSource = SvgImageSource.FromFile("button_Minus.svg"),
                HorizontalOptions = LayoutOptions.End,
                BindingContext = this
            };

            // Tap gesture recognizer for our "button"
            TapGestureRecognizer minusGesture = new TapGestureRecognizer();
            // The path resolves against the button's BindingContext, which is this control. The
            // command properties raise no change notice, so they must already be assigned when
            // this binding is made.
            minusGesture.SetBinding(TapGestureRecognizer.CommandProperty, "MinusCommand");

            _minusButton.GestureRecognizers.Add(minusGesture);
            firstLayout.Children.Add(_minusButton);

            _plusButton = new RoundButtonSvg
            {
                WidthRequest = 30,
                HeightRequest = 30,
                SvgSource = SvgImageSource.FromFile("button_Plus.svg"),
                HorizontalOptions = LayoutOptions.End,
                BindingContext = this
            };

            // Tap gesture recognizer for our "button"
            TapGestureRecognizer plusGesture = new TapGestureRecognizer();
            plusGesture.SetBinding(TapGestureRecognizer.CommandProperty, "PlusCommand");

            _plusButton.GestureRecognizers.Add(plusGesture);
            firstLayout.Children.Add(_plusButton);

            this.Children.Add(firstLayout);

            // WarningLabel comes from the base class and sits below the input row.
            this.Children.Add(WarningLabel);
        }

        /// <summary>
        /// The baseline Value that counts as unchanged; once captured it is never reset, so every
        /// later edit is compared with it.
        /// </summary>
        bool initialized;
        int initialValue;

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            if (!this.initialized)
            {
                // When the binding context first arrives, the current Value becomes the baseline.
                this.initialValue = this.Value;
                this.initialized = true;
            }
        }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            if (propertyName == ValueProperty.PropertyName)
            {
                if (!this.initialized)
                {
                    this.initialValue = this.Value;
                    this.initialized = true;
                }

                // Status is rebuilt on each Value change, so an invalid flag left by unparsable
                // text is cleared once a number is set.
                Status = Value == this.initialValue ? EntryStatusEnum.UNCHANGED : EntryStatusEnum.CHANGED;

                // The range is inclusive: with Minimum 0 and Maximum 10, both 0 and 10 pass and 11
                // is flagged.
                if (Value < Minimum || Value > Maximum)
                {
                    Status |= EntryStatusEnum.INVALID;
                }

                // Rewriting only when the text differs leaves matching text alone, yet still
                // normalises input such as "007" to "7".
                if (_valueEntry.Text != Value.ToString())
                {
                    _valueEntry.Text = Value.ToString();
                }

                // Red for any invalid state, black for a valid changed value, grey for an
                // unchanged one.
                _valueEntry.TextColor = (Status == EntryStatusEnum.INVALID || Status == EntryStatusEnum.INVALID_AND_CHANGED) ? Color.FromHex("#FF3333") : (Status == EntryStatusEnum.CHANGED ? Color.Black : Color.Gray);
            }
        }


        public override void ClearAllEventHandlers()
        {

        }
    }
}
