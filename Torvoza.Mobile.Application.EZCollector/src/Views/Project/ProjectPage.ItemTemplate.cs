/*
 * Builds the row template for the project list and supplies converters that turn a
 * DataManagement.SyncResultEnum into a bool for bindings. CreateProjectItemTemplate returns a
 * DataTemplate whose factory lays out a horizontal row: a status icon, the item's Name and its
 * NbFeatures, each bound by path to that row's item. The icon's converter is looked up by key
 * through FindConverter, first in the page's resources and then in the application's, so the key
 * must be registered before the template is built. Each SyncResult converter works one way only:
 * ConvertBack throws NotSupportedException.
 */
using Torvoza.Mobile.Application.EZCollector.CustomControls;
using Torvoza.Mobile.Application.EZCollector.DataManagement;
using Torvoza.Mobile.Application.EZCollector.Interfaces;
using Rg.Plugins.Popup.Services;
using Rg.Plugins.Popup.Pages;
using System;
using System.Globalization;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using FFImageLoading.Svg.Forms;

namespace Torvoza.Mobile.Application.EZCollector.Views.Project
{
    public partial class ProjectPage : ContentPage, ICollectorNavigation, ICollectorAlertMessage
    {

        /// <summary>
        /// Sizes come from OnIdiom, so on a tablet the row is 75 high with a 45 by 45 icon, while
        /// phone and desktop use 50 and 30.
        /// </summary>
        private DataTemplate CreateProjectItemTemplate()
        {
            // The lambda runs each time the list creates a cell, so each row gets its own set of
            // views instead of sharing one.
            return new DataTemplate(() =>
            {
                var rowLayout = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    HeightRequest = new OnIdiom<double> { Phone = 50, Tablet = 75, Desktop = 50 }
                };

                var statusImage = new SvgCachedImage
                {
                    WidthRequest = new OnIdiom<double> { Phone = 30, Tablet = 45, Desktop = 30 },
                    HeightRequest = new OnIdiom<double> { Phone = 30, Tablet = 45, Desktop = 30 },
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.Start,
                    Margin = new Thickness(16, 0, 0, 0)
                };
                // The converter is resolved when the row is built. If the key is not found,
                // FindConverter returns null and the binding has no converter, so DataSentStatus
                // is passed to the image source unchanged.
                statusImage.SetBinding(SvgCachedImage.SourceProperty,
                    new Binding("DataSentStatus", converter: FindConverter("DataSentStatusToSvg")));
                rowLayout.Children.Add(statusImage);

                // FillAndExpand lets the name take whatever width is left between the icon and the
                // fixed-width count label.
                var nameLabel = new AutoSizeLabel
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalTextAlignment = TextAlignment.Center,
                    TextColor = Color.Black
                };
                nameLabel.SetBinding(Label.TextProperty, new Binding("Name"));
                nameLabel.SetValue(AutoSizeLabel.PhoneFontSizeProperty, 16d);
                rowLayout.Children.Add(nameLabel);

                // The count keeps a fixed width per idiom (50 on phone, 80 otherwise) and is
                // right-aligned with a 16 right margin that mirrors the icon's left margin, so the
                // counts line up in one column.
                var featureCountLabel = new AutoSizeLabel
                {
                    VerticalTextAlignment = TextAlignment.Center,
                    HorizontalOptions = LayoutOptions.End,
                    Margin = new Thickness(0, 0, 16, 0),
                    WidthRequest = new OnIdiom<double> { Phone = 50, Tablet = 80, Desktop = 80 },
                    HorizontalTextAlignment = TextAlignment.End
                };
                featureCountLabel.SetBinding(Label.TextProperty, new Binding("NbFeatures"));
                featureCountLabel.SetValue(AutoSizeLabel.PhoneFontSizeProperty, 14d);
                rowLayout.Children.Add(featureCountLabel);

                return new ViewCell { View = rowLayout };
            });
        }

        /// <summary>
        /// Page resources win over application resources that use the same key. If a value is found
        /// under the key but is not an IValueConverter, the as cast yields null and the application
        /// lookup is not tried.
        /// </summary>
        private IValueConverter FindConverter(string key)
        {
            if (Resources != null && Resources.TryGetValue(key, out object value))
                return value as IValueConverter;
            // The null-conditional covers the case where no Application instance is current, and
            // the method then returns null.
            var appResources = Xamarin.Forms.Application.Current?.Resources;
            if (appResources != null && appResources.TryGetValue(key, out value))
                return value as IValueConverter;
            return null;
        }
    }

    /// <summary>
    /// Gives true only for SUCCESS.
    /// </summary>
    public class SyncResultIsSuccessConverter : IValueConverter
    {

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The unboxing cast throws NullReferenceException when the bound value is null and
            // InvalidCastException for an unrelated type such as a string, so the binding source
            // must hold this enum.
            var originalVal = (DataManagement.SyncResultEnum)value;
            return originalVal == DataManagement.SyncResultEnum.SUCCESS;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // These converters work one way only, so they suit OneWay bindings.
            throw new NotSupportedException();
        }


    }


    /// <summary>
    /// Gives true only for NO_SYNC_NECESSARY.
    /// </summary>
    public class SyncResultIsSyncNotNecessaryConverter : IValueConverter
    {

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var originalVal = (DataManagement.SyncResultEnum)value;
            return originalVal == DataManagement.SyncResultEnum.NO_SYNC_NECESSARY;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

    }


    /// <summary>
    /// Gives true for either of two states, SUCCESS or NO_SYNC_NECESSARY, and false for every other
    /// value.
    /// </summary>
    public class SyncResultIsSuccessOrNotNecessaryConverter : IValueConverter
    {

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var originalVal = (DataManagement.SyncResultEnum)value;
            return originalVal == DataManagement.SyncResultEnum.SUCCESS ||
                   originalVal == DataManagement.SyncResultEnum.NO_SYNC_NECESSARY;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

    }


    /// <summary>
    /// Gives true only for INCOMPLETE.
    /// </summary>
    public class SyncResultIsIncompleteConverter : IValueConverter
    {

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var originalVal = (DataManagement.SyncResultEnum)value;
            return originalVal == DataManagement.SyncResultEnum.INCOMPLETE;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

    }


    /// <summary>
    /// Gives true only for NONE.
    /// </summary>
    public class SyncResultIsNoneConverter : IValueConverter
    {

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var originalVal = (DataManagement.SyncResultEnum)value;
            return originalVal == DataManagement.SyncResultEnum.NONE;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }


    }

    /// <summary>
    /// Gives true only for SYNCING.
    /// </summary>
    public class SyncResultIsSyncingConverter : IValueConverter
    {

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var originalVal = (DataManagement.SyncResultEnum)value;
            return originalVal == DataManagement.SyncResultEnum.SYNCING;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }


    }

    /// <summary>
    /// Gives true for every value except NONE, so its result is always the negation of
    /// SyncResultIsNoneConverter's for the same input.
    /// </summary>
    public class SyncResultIsAnalyzingConverter : IValueConverter
    {

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var originalVal = (DataManagement.SyncResultEnum)value;
            return originalVal != DataManagement.SyncResultEnum.NONE;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }


    }
}
