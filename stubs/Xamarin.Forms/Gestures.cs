// Stands in for Xamarin.Forms' gesture recognizers; TapGestureRecognizer.SendTapped is what a platform calls on a tap.
using System;
using System.ComponentModel;
using System.Windows.Input;

namespace Xamarin.Forms
{
    public interface IGestureRecognizer : INotifyPropertyChanged
    {
    }

    public class GestureRecognizer : Element, IGestureRecognizer
    {
        public GestureRecognizer()
        {
        }
    }

    public class TappedEventArgs : EventArgs
    {
        public TappedEventArgs(object parameter)
        {
            Parameter = parameter;
        }

        public object Parameter { get; private set; }
    }

    public sealed class TapGestureRecognizer : GestureRecognizer
    {
        public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(TapGestureRecognizer), null);
        public static readonly BindableProperty CommandParameterProperty = BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(TapGestureRecognizer), null);
        public static readonly BindableProperty NumberOfTapsRequiredProperty = BindableProperty.Create(nameof(NumberOfTapsRequired), typeof(int), typeof(TapGestureRecognizer), 1);

        public TapGestureRecognizer()
        {
        }

        public TapGestureRecognizer(Action<View, object> tappedCallback)
        {
            TappedCallback = tappedCallback ?? throw new ArgumentNullException(nameof(tappedCallback));
        }

        public TapGestureRecognizer(Action<View> tappedCallback)
        {
            if (tappedCallback == null)
                throw new ArgumentNullException(nameof(tappedCallback));
            TappedCallback = (s, o) => tappedCallback(s);
        }

        public ICommand Command
        {
            get { return (ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }

        public object CommandParameter
        {
            get { return GetValue(CommandParameterProperty); }
            set { SetValue(CommandParameterProperty, value); }
        }

        public int NumberOfTapsRequired
        {
            get { return (int)GetValue(NumberOfTapsRequiredProperty); }
            set { SetValue(NumberOfTapsRequiredProperty, value); }
        }

        [Obsolete("TappedCallback is obsolete as of version 1.0.2. Please use Command instead.")]
        public Action<View, object> TappedCallback { get; set; }

        public event EventHandler Tapped;

        // The platform saw the taps this recognizer waits for on the view.
        public void SendTapped(View sender)
        {
            ICommand command = Command;
            if (command != null && command.CanExecute(CommandParameter))
                command.Execute(CommandParameter);
#pragma warning disable 0618
            // Xamarin.Forms hands the callback its own, separate TappedCallbackParameter. This
            // stub has no such property and passes CommandParameter instead.
            TappedCallback?.Invoke(sender, CommandParameter);
#pragma warning restore 0618
            Tapped?.Invoke(sender, new TappedEventArgs(CommandParameter));
        }
    }

    public sealed class ClickGestureRecognizer : GestureRecognizer
    {
        public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(ClickGestureRecognizer), null);
        public static readonly BindableProperty CommandParameterProperty = BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(ClickGestureRecognizer), null);
        public static readonly BindableProperty NumberOfClicksRequiredProperty = BindableProperty.Create(nameof(NumberOfClicksRequired), typeof(int), typeof(ClickGestureRecognizer), 1);

        public ICommand Command
        {
            get { return (ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }

        public object CommandParameter
        {
            get { return GetValue(CommandParameterProperty); }
            set { SetValue(CommandParameterProperty, value); }
        }

        public int NumberOfClicksRequired
        {
            get { return (int)GetValue(NumberOfClicksRequiredProperty); }
            set { SetValue(NumberOfClicksRequiredProperty, value); }
        }

        public event EventHandler Clicked;

        /// <summary>
        /// Clicked handlers get EventArgs.Empty in this stub. Xamarin.Forms passes
        /// ClickedEventArgs, which carry the pressed mouse buttons and the CommandParameter.
        /// </summary>
        public void SendClicked(View view)
        {
            ICommand command = Command;
            if (command != null && command.CanExecute(CommandParameter))
                command.Execute(CommandParameter);
            Clicked?.Invoke(view, EventArgs.Empty);
        }
    }
}
