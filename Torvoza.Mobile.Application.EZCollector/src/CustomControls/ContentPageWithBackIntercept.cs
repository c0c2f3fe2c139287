/*
 * A ContentPage whose OnBackButtonPressed returns false, which in Xamarin.Forms lets the default
 * back navigation go ahead. It also holds a settable CustomBackButtonAction and a bindable
 * EnableBackButtonOverride flag that defaults to false.
 */
using System;
using Xamarin.Forms;

namespace Torvoza.Mobile.Application.EZCollector.CustomControls
{
    public class ContentPageWithBackIntercept : ContentPage
    {
        public Action CustomBackButtonAction { get; set; }

        public bool EnableBackButtonOverride
        {
            get { return (bool)GetValue(EnableBackButtonOverrideProperty); }
            set { SetValue(EnableBackButtonOverrideProperty, value); }
        }

        public static readonly BindableProperty EnableBackButtonOverrideProperty = BindableProperty.Create("EnableBackButtonOverride", typeof(bool), typeof(ContentPageWithBackIntercept), false, propertyChanged: null);

        protected override bool OnBackButtonPressed()
        {
            return false;
        }

        public ContentPageWithBackIntercept()
        {
        }
    }
}
