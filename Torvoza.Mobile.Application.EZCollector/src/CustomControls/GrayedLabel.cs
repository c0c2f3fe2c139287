/*
 * Label whose text colour follows a bindable Disabled flag: light gray when true, black when
 * false, applied in the property-change override after the base handling runs.
 */
using Xamarin.Forms;

namespace Torvoza.Mobile.Application.EZCollector.CustomControls
{
    /// <summary>
    /// Control for Label which is grayed out if a parent is readonly
    /// </summary>
    class GrayedLabel : Label
    {
        public static readonly BindableProperty DisabledProperty =
            BindableProperty.Create("Disabled", typeof(bool), typeof(GrayedLabel), false, BindingMode.OneWay, null, null, null, null, null);

        public bool Disabled
        {
            get { return (bool)GetValue(DisabledProperty); }
            set { SetValue(DisabledProperty, value); }
        }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            if (propertyName == GrayedLabel.DisabledProperty.PropertyName)
            {
                // This runs only when Disabled changes, so it overwrites any TextColor set
                // earlier; at the default false nothing happens until Disabled is first changed.
                if (Disabled)   TextColor = Color.LightGray;
                else            TextColor = Color.Black;
            }
        }
    }
}
