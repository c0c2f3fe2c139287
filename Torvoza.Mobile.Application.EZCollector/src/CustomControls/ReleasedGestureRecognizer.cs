/*
 * Bindable holder for a command and its parameter that can sit in a view's GestureRecognizers,
 * with no logic of its own; RoundButtonSvg adds one and gives it a Command that restores its
 * released colour map.
 */
using System.ComponentModel;
using System.Windows.Input;
using Xamarin.Forms;

namespace Torvoza.Mobile.Application.EZCollector.CustomControls
{
    public class ReleasedGestureRecognizer : Element, IGestureRecognizer, INotifyPropertyChanged
    {
        public static readonly BindableProperty CommandProperty =
            BindableProperty.Create("Command", typeof(ICommand), typeof(ReleasedGestureRecognizer), null, BindingMode.OneWay, null, null, null, null, null);

        public ICommand Command
        {
            get { return (ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }

        /// <summary>
        /// Binds two ways, unlike Command, so a value set here can flow back to its bound source.
        /// </summary>
        public static readonly BindableProperty CommandParameterProperty =
            BindableProperty.Create("CommandParameter", typeof(object), typeof(ReleasedGestureRecognizer), null, BindingMode.TwoWay, null, null, null, null, null);

        public object CommandParameter
        {
            get { return GetValue(CommandParameterProperty); }
            set { SetValue(CommandParameterProperty, value); }
        }
    }
}
