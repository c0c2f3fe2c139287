/*
 * Shows a feature's symbol and label above a list of actions, one tappable row for each
 * FeatureAction bit set in actionsToShow. Tapping a row dismisses the popup with that
 * FeatureAction as its result, so the caller learns which action was chosen. The constructor
 * counts the set bits to size the popup, builds the header, then calls AddAction for each
 * recognised flag. The order of those checks, not the flag values, fixes the row order: edit,
 * view, retake position, delete, share, directions, distance. AddAction appends an indented
 * separator followed by the row.
 */
using Torvoza.Common.SVG;
using Torvoza.Mobile.Application.EZCollector.CustomControls;
using Torvoza.Mobile.Application.EZCollector.DataModels;
using Torvoza.Mobile.Application.EZCollector.Helpers;
using Torvoza.Mobile.Application.EZCollector.Resources;
using Torvoza.Mobile.Application.EZCollector.ViewModels;
using FFImageLoading.Svg.Forms;
using Xamarin.CommunityToolkit.Markup;
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Torvoza.Mobile.Application.EZCollector.Views.Collect
{
    public class FeatureActionsPopup : Popup
    {
        /// <summary>
        /// actionsToShow is a bit mask of FeatureAction values cast to int.
        /// </summary>
        public FeatureActionsPopup(FeatureItem selectedFeature, int actionsToShow)
        {
            int numActions = 0;
            int actionFlags = actionsToShow;
            // Counts set bits: x & (x - 1) clears the lowest one. For example, 0b1011 becomes
            // 0b1010, then 0b1000, then 0, so numActions = 3.
            while (actionFlags != 0)
            {
                numActions++;
                actionFlags = actionFlags & (actionFlags - 1);
            }
            double popupWidth = DeviceInfo.Idiom == DeviceIdiom.Phone ? 300 : 400;
            // Height is 40 plus one row per action of icon size plus 20. On a phone with 3
            // actions: 40 + 3 * (30 + 20) = 190, at width 300.
            Size = new Size(popupWidth, 40 + numActions * (actionIconSize + 20));
            // The popup background is transparent, so only the rounded white Frame is visible.
            Color = Color.Transparent;

            Content = new Frame {
                CornerRadius = 10,
                Padding = 10,
                BackgroundColor = Color.White,

                Content = new StackLayout {
                    Children =
                    {
                        new StackLayout {
                            // The bottom margin separates the header from the first action row.
                            Margin = new Thickness(0, 0, 0, 10),
                            Orientation = StackOrientation.Horizontal,
                            Children =
                            {
                                new SvgCachedImage()
                                {
                                    // formIconSize is also the left indent of every row and
                                    // separator below, which lines them up with the label past
                                    // this icon.
                                    WidthRequest = formIconSize,
                                    HeightRequest = formIconSize,
                                    Source = SvgImageSource.FromSvgString(
                                            SVGSymbolGenerator.GenerateSVGContent(
                                                selectedFeature.FeatureClass.Symbology,
                                                0,
                                                0,
                                                false,
                                                RGBCubeTypeEnum.None,
                                                selectedFeature.SymbolFillOverride)
                                    ),
                                    HorizontalOptions = LayoutOptions.Start
                                },
                                new AutoSizeLabel {
                                    Text = selectedFeature.Label,
                                    PhoneFontSize = 14,
                                    FontAttributes = FontAttributes.Bold,
                                    HorizontalOptions = LayoutOptions.FillAndExpand,
                                    LineBreakMode = LineBreakMode.TailTruncation,
                                    VerticalTextAlignment = TextAlignment.Center
                                },
                            }
                        },

                        new StackLayout().Assign(out stackActions)
                    }
                }
            };

            // Each set flag adds one row. The sequence of these checks sets the on-screen order.
            if ((actionsToShow & (int)FeatureAction.EDIT_FEATURE) != 0)
            {
                AddAction(FeatureAction.EDIT_FEATURE);
            }
            if ((actionsToShow & (int)FeatureAction.VIEW_FEATURE) != 0)
            {
                AddAction(FeatureAction.VIEW_FEATURE);
            }
            if ((actionsToShow & (int)FeatureAction.RETAKE_POSITION) != 0)
            {
                AddAction(FeatureAction.RETAKE_POSITION);
            }
            if ((actionsToShow & (int)FeatureAction.DELETE_FEATURE) != 0)
            {
                AddAction(FeatureAction.DELETE_FEATURE);
            }
            if ((actionsToShow & (int)FeatureAction.SHARE_FEATURE) != 0)
            {
                AddAction(FeatureAction.SHARE_FEATURE);
            }
            if ((actionsToShow & (int)FeatureAction.DIRECTIONSTO_FEATURE) != 0)
            {
                AddAction(FeatureAction.DIRECTIONSTO_FEATURE);
            }
            if ((actionsToShow & (int)FeatureAction.DISTANCETO_FEATURE) != 0)
            {
                AddAction(FeatureAction.DISTANCETO_FEATURE);
            }
        }

        /// <summary>
        /// Appends a separator and then one tappable row for actionEnum, choosing the row's text
        /// and icon by the action.
        /// </summary>
        private void AddAction(FeatureAction actionEnum)
        {
            // A 1-unit-high grey line comes before every row, including the first, so it also
            // divides the header from the list.
            stackActions.Children.Add(new StackLayout {
                HeightRequest = 1,
                BackgroundColor = Color.FromHex("#EEEEEE"),
                Margin = new Thickness(formIconSize + 10, 0, 0, 0)
            });

            // These stay empty for an action the switch does not cover, which gives a row with no
            // text or icon.
            string actionText = "";
            string actionIcon = "";

            switch (actionEnum)
            {
                case FeatureAction.VIEW_FEATURE:
                    actionText = Language.Collect_Feature_View;
                    actionIcon = "icon_Collect_View.png";
                    break;
                case FeatureAction.EDIT_FEATURE:
                    actionText = Language.Collect_Feature_Edit;
                    actionIcon = "icon_Collect_Edit.png";
                    break;
                case FeatureAction.DELETE_FEATURE:
                    actionText = Language.Collect_Feature_Delete;
                    actionIcon = "icon_Collect_Delete.png";
                    break;
                case FeatureAction.DIRECTIONSTO_FEATURE:
                    actionText = Language.Collect_Feature_Navigate;
                    actionIcon = "icon_Collect_Directions.png";
                    break;
                case FeatureAction.DISTANCETO_FEATURE:
                    actionText = Language.Collect_Feature_Distance;
                    actionIcon = "icon_Collect_Navigate.png";
                    break;
                case FeatureAction.SHARE_FEATURE:
                    actionText = Language.Collect_Feature_Share;
                    // Android and iOS get their own share icons; any other platform gets the
                    // Windows icon.
                    if (Device.RuntimePlatform == Device.Android)
                    {
                        actionIcon = "icon_Share_Android.png";
                    }
                    else if (Device.RuntimePlatform == Device.iOS)
                    {
                        actionIcon = "icon_Share_Apple.png";
                    }
                    else
                    {
                        actionIcon = "icon_Share_Windows.png";
                    }
                    break;
                case FeatureAction.RETAKE_POSITION:
                    actionText = Language.Collect_Feature_RetakePosition;
                    actionIcon = "icon_Collect_RecapturePosition.png";
                    break;
            }

            var actionLayout = new StackLayout {
                Orientation = StackOrientation.Horizontal,
                Margin = new Thickness(formIconSize + 10, 0, 0, 0),
                GestureRecognizers =
                {
                    new TapGestureRecognizer
                    {
                         // Tapping anywhere on the row dismisses with this call's actionEnum,
                         // which the lambda captures per row.
                         Command = new Command(() => {
                            Dismiss(actionEnum);
                         })
                    }
                },
                Children =
                {
                    new Image
                    {
                        // Action icons are loaded by file name from platform resources, sized to
                        // actionIconSize.
                        Source = ImageSource.FromFile(actionIcon),
                        HeightRequest = actionIconSize,
                        WidthRequest = actionIconSize,
                        HorizontalOptions = LayoutOptions.Start
                    },
                    new AutoSizeLabel {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        PhoneFontSize = 12,
                        Text = actionText,
                        VerticalTextAlignment = TextAlignment.Center
                    }
                }
            };

            stackActions.Children.Add(actionLayout);
        }

        #region Private member fields

        /// <summary>
        /// Filled by the constructor through Assign, then extended by every AddAction call.
        /// </summary>
        private readonly StackLayout stackActions;

        /// <summary>
        /// Field initializers run before the constructor body, so both sizes are ready when Size is
        /// computed. Tablets use twice the phone sizes.
        /// </summary>
        private readonly double formIconSize = DeviceInfo.Idiom == DeviceIdiom.Phone ? 20 : 40;
        private readonly double actionIconSize = DeviceInfo.Idiom == DeviceIdiom.Phone ? 30 : 60;

        #endregion
    }
}
