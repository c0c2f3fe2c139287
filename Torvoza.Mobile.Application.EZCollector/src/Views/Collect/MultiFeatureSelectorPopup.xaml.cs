/*
 * Shows a popup that lists features for the user to pick one from, and reports the pick through
 * MessagingCenter. On UWP the XAML list view is hidden and a scrollable stack of tappable rows is
 * built instead, each row carrying the feature GUID in its ClassId. On other platforms the list
 * view is bound to the list with a FeatureListCell template. Both tap paths send the
 * "FeatureSelected" message with this popup as sender and the GUID string as argument, then close
 * the popup. A background tap closes it without sending anything.
 */
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Extensions;
using Xamarin.Forms;
using System;
using Xamarin.Forms.Xaml;
using FFImageLoading.Svg.Forms;
using Torvoza.Mobile.Application.EZCollector.CustomControls;
using Torvoza.Mobile.Application.EZCollector.Resources;
using Torvoza.Mobile.Application.EZCollector.Utilities;
using System.Collections.Generic;
using Torvoza.Mobile.Application.EZCollector.DataModels;

namespace Torvoza.Mobile.Application.EZCollector.Views.Collect
{
    public partial class MultiFeatureSelectorPopup : PopupPage
    {
        public MultiFeatureSelectorPopup(List<FeatureItem> chosenFeatures)
        {
            InitializeComponent();

            if (Device.RuntimePlatform == "UWP")
            {
                listviewMultipleFeatures.IsVisible = false;
                StackLayout stackItems = new StackLayout { Spacing = 0 };
                stackMultipleFeatures.Children.Add(
                    new ScrollView
                    {
                        Content = stackItems

                    }); ;
                foreach (FeatureItem item in chosenFeatures)
                {
                    var gestureRecognizer = new TapGestureRecognizer();
                    // The tapped row becomes the handler's sender, and the handler reads the GUID
                    // back from its ClassId.
                    gestureRecognizer.Tapped += TapGestureUWP_Tapped;

                    var stackLayoutGestureRecognizer = new StackLayout
                    {
                        Orientation = StackOrientation.Horizontal,
                        HeightRequest = 50,
                        ClassId = item.FeatureGUID,
                        Children =
                        {
                            new SvgCachedImage {
                                // Icons are 20 units on phones and 30 on other idioms.
                                WidthRequest = (Device.Idiom == TargetIdiom.Phone ? 20 : 30),
                                HeightRequest = (Device.Idiom == TargetIdiom.Phone ? 20 : 30),
                                VerticalOptions = LayoutOptions.CenterAndExpand,
                                Source = item.SymbolSvgSource,
                            },
                            new AutoSizeLabel
                                {
                                    Text = item.Label,
                                    PhoneFontSize=14,
                                    VerticalTextAlignment = TextAlignment.Center,
                                    HorizontalOptions=LayoutOptions.FillAndExpand,

                                }
                        },
                        GestureRecognizers = { gestureRecognizer }
                    };

                    stackItems.Children.Add(stackLayoutGestureRecognizer);

                }

            }
            else
            {
                listviewMultipleFeatures.ItemTemplate = new DataTemplate(typeof(CustomControls.FeatureListCell));
                listviewMultipleFeatures.ItemsSource = chosenFeatures;
            }

            // The list view's RowHeight drives the popup height on both paths, including UWP where
            // the list itself is hidden.
            double numHeight = listviewMultipleFeatures.RowHeight;
            // Shows at most five rows, plus one extra row height and 20 units of padding: with 8
            // features and a RowHeight of 50 this gives (5 + 1) * 50 + 20 = 320. An empty list
            // still gets one row height plus 20.
            rowHeightForFeatures.Height = (((chosenFeatures.Count > 5 ? 5 : chosenFeatures.Count) + 1) * numHeight) + 20;
        }

        void BackgroundTapped(object sender, EventArgs e) => Navigation.PopPopupAsync();

        private void listviewMultipleFeatures_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            FeatureItem tappedFeatureItem = (FeatureItem)e.Item;
            // To receive this, subscribers must listen with MultiFeatureSelectorPopup as the
            // sender type and a string argument.
            MessagingCenter.Send(this, "FeatureSelected", tappedFeatureItem.FeatureGUID);
            Navigation.PopPopupAsync();
        }

        private void TapGestureUWP_Tapped(object sender, EventArgs e)
        {
            StackLayout thisStack = (StackLayout)sender;
            MessagingCenter.Send(this, "FeatureSelected", thisStack.ClassId);
            Navigation.PopPopupAsync();
        }
    }
}
