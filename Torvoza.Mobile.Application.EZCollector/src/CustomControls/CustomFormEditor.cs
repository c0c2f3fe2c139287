/*
 * Wraps a single Editor as a form entry and mirrors its text into the bindable Text property. Each
 * keystroke copies the editor text into Text and then raises TextChanged. Losing focus raises
 * TextCompleted. Setting Text from outside writes it back into the editor only when the two
 * differ. Status changes recolour the editor's text and background.
 */
using System;
using Xamarin.Forms;

namespace Torvoza.Mobile.Application.EZCollector.CustomControls
{
    public class CustomFormEditor : CustomFormEntryAbstract
    {
        private readonly Editor _contentEditor;

        /// <summary>
        /// Binds TwoWay by default, so a bound view model receives edits without declaring a mode;
        /// the default value is an empty string.
        /// </summary>
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(CustomFormEditor), string.Empty, BindingMode.TwoWay, null, null, null, null, null);
        public string Text
        {
            get => (string)GetValue(TextProperty);
            set
            {
                SetValue(TextProperty, value);
            }

        }

        public event EventHandler TextChanged;
        public event EventHandler TextCompleted;

        public CustomFormEditor()
        {
            _contentEditor = new CustomEditorEntry()
            {
                TextColor = Color.Gray,
                FontSize = Device.Idiom == TargetIdiom.Phone ? 16 : 24,
                Keyboard = Keyboard.Text,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                AutoSize = EditorAutoSizeOption.TextChanges
            };

            // Setting Text here re-enters OnPropertyChanged, where the inequality check stops the
            // value from being written back into the editor.
            _contentEditor.TextChanged += (sender, e) =>
            {
                Text = _contentEditor.Text;
                TextChanged?.Invoke(this, e);
            };

            _contentEditor.Unfocused += ContentEntry_Unfocused;

            Children.Add(_contentEditor);
            Children.Add(WarningLabel);
        }

        /// <summary>
        /// TextCompleted is tied to focus loss, so it also fires when the user taps elsewhere
        /// without pressing return.
        /// </summary>
        void ContentEntry_Unfocused(object sender, FocusEventArgs e) => TextCompleted?.Invoke(this, e);
        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName == CustomFormEntryAbstract.StatusProperty.PropertyName)
            {
                // UNCHANGED and INVALID show gray text, while the CHANGED states show black; any
                // other status keeps the previous text colour.
                if (Status == EntryStatusEnum.UNCHANGED || Status == EntryStatusEnum.INVALID)
                {
                    _contentEditor.TextColor = Color.Gray;
                }
                else if (Status == EntryStatusEnum.CHANGED || Status == EntryStatusEnum.INVALID_AND_CHANGED)
                {
                    _contentEditor.TextColor = Color.Black;
                }
                // Both invalid states get a translucent red background, and every other status
                // resets it to transparent.
                if (Status == EntryStatusEnum.INVALID || Status == EntryStatusEnum.INVALID_AND_CHANGED)
                {
                    _contentEditor.BackgroundColor = Color.FromHex("#33FF3333");
                }
                else
                {
                    _contentEditor.BackgroundColor = Color.Transparent;
                }
            }
            else if (propertyName == TextProperty.PropertyName)
            {
                if (_contentEditor.Text != Text)
                {
                    // A null Text is shown as an empty editor. For example, when Text is null and
                    // the editor holds "", the two still differ, so "" is assigned.
                    _contentEditor.Text = Text ?? "";
                }
            }
        }

        public override void ClearAllEventHandlers()
        {
            if (TextChanged != null)
            {
                // Empties each event by removing every delegate in its invocation list; this is
                // done separately for TextChanged and TextCompleted.
                foreach (var d in TextChanged?.GetInvocationList()) {
                    TextChanged -= (EventHandler)d;
                }
            }
            if (TextCompleted != null)
            {
                foreach (var d in TextCompleted?.GetInvocationList()) {
                    TextCompleted -= (EventHandler)d;
                }
            }
        }
    }
}
