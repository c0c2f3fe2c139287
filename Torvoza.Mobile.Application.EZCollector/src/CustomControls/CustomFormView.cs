/*
 * Hosts whatever view is assigned to ContentView and adds the base WarningLabel after it. Nothing
 * is built in the constructor; children appear only when ContentView is set.
 */
using System;
using System.Linq;
using Xamarin.Forms;
namespace Torvoza.Mobile.Application.EZCollector.CustomControls
{
    public class CustomFormView : CustomFormEntryAbstract
    {
        public static readonly BindableProperty ContentViewProperty =
                    BindableProperty.Create(propertyName: "ContentView",
                        returnType: typeof(View),
                        declaringType: typeof(CustomFormView),
                        defaultValue: null);
        public View ContentView
        {
            get => (View)GetValue(ContentViewProperty);
            set => SetValue(ContentViewProperty, value);
        }
        public CustomFormView()
        {
        }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            // Each non-null assignment appends that view, and a null assignment does nothing. The
            // Contains check adds the WarningLabel only once, right after the first content view.
            if (propertyName == ContentViewProperty.PropertyName && ContentView != null)
            {
                Children.Add(ContentView);
                if (!Children.Contains(WarningLabel)) Children.Add(WarningLabel);
            }
        }

        public override void ClearAllEventHandlers()
        {
        }
    }
}
