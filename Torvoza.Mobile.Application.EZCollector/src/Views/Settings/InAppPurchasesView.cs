/*
 * Builds a page that lists subscription plans, each with its period in days, title, description,
 * localized price and a buy button, check mark or spinner whose visibility is bound to a per-plan
 * status object. Plan data come from a JSON string in application settings, which is seeded with
 * two default plans when empty. After the layout is built, a background task reads the stored
 * receipt and marks the active plan as bought and the others as disabled. While the page is
 * visible, it listens for purchase transaction events from the platform purchase manager and
 * switches plan statuses for in-progress, failed and completed purchases. The buy and restore taps
 * forward to that same manager and send a MessagingCenter notice.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;

using Torvoza.Mobile.Application.EZCollector.Resources;
using Torvoza.Mobile.Application.EZCollector.Utilities;
using Torvoza.Mobile.Application.EZCollector.Web;
using Torvoza.Mobile.Application.EZCollector.CustomControls;
using Torvoza.Mobile.Application.EZCollector.Interfaces;
using Torvoza.Common.Pomme;
using Newtonsoft.Json;


namespace Torvoza.Mobile.Application.EZCollector.Views.Settings
{

    public class InAppPurchasesPage : ContentPage
    {
        readonly WebServicesManager WebManager = WebServicesManager.Instance();
        readonly EZCollector.Settings.Application m_AppSettings;

        /// <summary>
        /// Holds one status object per displayed plan, in display order; the transaction handler
        /// and SetActiveProduct find plans here by product identifier.
        /// </summary>
        List<AppleProductToShow> listOfAppleProductstoShow =
            new List<AppleProductToShow>();

        /// <summary>
        /// Identifier of the plan currently known to be active, from the receipt or a finished
        /// transaction; a failed transaction restores the display to this plan.
        /// </summary>
        string m_ActiveProductId = "";
        public InAppPurchasesPage()
        {
            try
            {
                m_AppSettings = EZCollector.Settings.Application.Singleton();

                if (m_AppSettings.AppleProducts == "")
                {
                    AppleProduct plan1 = new AppleProduct
                    {
                        ProductIdentifier = "com.torvoza.onpozcollect.monthly",
                        LocalizedDescription = "OnPOZ Collect monthly subscription",
                        LocalizedTitle = "Monthly subscription",
                        Price = (decimal)35.99,
                        PriceLocaleId = "en-us",
                        SubscriptionGroupIdentifier = "OnPOZ Collect subscriptions",
                        SubscriptionNumberOfUnits = 1,
                        SubscriptionUnit = AppleProductPeriodUnit.AppleProductPeriodUnitMonth
                    };
                    AppleProduct plan2 = new AppleProduct
                    {
                        ProductIdentifier = "com.torvoza.onpozcollect.annual",
                        LocalizedDescription = "OnPOZ Collect annual subscription",
                        LocalizedTitle = "Annual subscription",
                        Price = (decimal)399.99,
                        PriceLocaleId = "en-us",
                        SubscriptionGroupIdentifier = "OnPOZ Collect subscriptions",
                        SubscriptionNumberOfUnits = 1,
                        SubscriptionUnit = AppleProductPeriodUnit.AppleProductPeriodUnitYear
                    };

                    var listOfIAP = new List<AppleProduct> { plan1, plan2 };
                    string appleProducts = JsonConvert.SerializeObject(listOfIAP);
                    m_AppSettings.AppleProducts = appleProducts;
                }

                // Reads the plan list back from settings, whether it was just seeded or stored
                // earlier.
                var default_products = JsonConvert.DeserializeObject<List<AppleProduct>>(m_AppSettings.AppleProducts);

                var subsStacklayout = new StackLayout();

                var frame = new Frame
                {
                    CornerRadius = 10, BackgroundColor = Color.Ivory, Padding = new Thickness(10), Margin = new Thickness(20),

                    Content =  new AutoSizeLabel
                    {
                        PhoneFontSize = 16,
                        Text = Language.InAppPurchases_SubscriptionDescription,
                        BackgroundColor = Color.Transparent
                    }
                };
                subsStacklayout.Children.Add(frame);

                // Each plan gets a status object, which all three of its state controls bind to,
                // and a horizontal row appended to the page stack.
                foreach (AppleProduct product in default_products)
                {
                    var appleProductToShow = new AppleProductToShow(product);
                    listOfAppleProductstoShow.Add(appleProductToShow);

                    // Compute displayed period of time for this product
                    int productPeriodTime = 0;
                    // Converts the subscription period to a day count shown under the calendar
                    // icon, with 30-day months and 365-day years; for example, 1 month gives 30, 2
                    // weeks gives 14 and 1 year gives 365, while an unlisted unit leaves 0 and the
                    // label blank.
                    switch (product.SubscriptionUnit)
                    {
                        case AppleProductPeriodUnit.AppleProductPeriodUnitDay:
                            productPeriodTime = product.SubscriptionNumberOfUnits;
                            break;
                        case AppleProductPeriodUnit.AppleProductPeriodUnitWeek:
                            productPeriodTime = product.SubscriptionNumberOfUnits * 7;
                            break;
                        case AppleProductPeriodUnit.AppleProductPeriodUnitMonth:
                            productPeriodTime = product.SubscriptionNumberOfUnits * 30;
                            break;
                        case AppleProductPeriodUnit.AppleProductPeriodUnitYear:
                            productPeriodTime = product.SubscriptionNumberOfUnits * 365;
                            break;
                        default:
                            break;
                    }

                    // The product identifier travels in ClassId so that BuyButton_Clicked can tell
                    // which plan was tapped without a per-button closure.
                    Button productBuyButton = new Button
                    {
                        ClassId = product.ProductIdentifier, // Use this property to pass value to handler
                        HorizontalOptions = LayoutOptions.End,
                        Text = Language.InAppPurchases_Buy,
                        BindingContext = appleProductToShow
                    };
                    productBuyButton.Clicked += BuyButton_Clicked;

                    // The button, check mark and spinner bind to CanBeBought, IsBought and
                    // IsBuying, so setting BuyStatus on the shared object switches which one
                    // shows.
                    productBuyButton.SetBinding(IsVisibleProperty, "CanBeBought");

                    var productCheckImage = new Image
                    {
                        Source = ImageSource.FromFile("icon_Check_Green.png"),
                        HeightRequest = 30,
                        WidthRequest = 30,
                        ClassId = product.ProductIdentifier, // Use to pass value to handler
                        BindingContext = appleProductToShow
                    };
                    productCheckImage.SetBinding(IsVisibleProperty, "IsBought");

                    var activityIndicator = new ActivityIndicator
                    {
                        Color = Color.FromHex("#FF3333"),
                        HeightRequest = 30,
                        WidthRequest = 30,
                        BindingContext = appleProductToShow,
                    };
                    activityIndicator.SetBinding(IsVisibleProperty, "IsBuying");
                    activityIndicator.SetBinding(ActivityIndicator.IsRunningProperty, "IsBuying");

                    StackLayout productStackLayout = new StackLayout
                    {
                        Orientation = StackOrientation.Horizontal,
                        Margin = new Thickness(10),
                        Children =
                        {
                            // Icon + product period
                            new Grid
                            {
                                HorizontalOptions = LayoutOptions.Start,
                                Children =
                                {
                                    new Image
                                    {
                                        Source = ImageSource.FromFile("icon_calendar.png"),
                                        WidthRequest = 40,
                                        HeightRequest = 40,
                                        HorizontalOptions = LayoutOptions.Start,
                                    },
                                    new Label
                                    {
                                        Text = productPeriodTime != 0
                                            ? productPeriodTime.ToString()
                                            : "",
                                        VerticalTextAlignment = TextAlignment.Center,
                                        HorizontalTextAlignment = TextAlignment.Center,
                                        FontSize = 14,
                                        Margin = new Thickness(0, 10, 0, 0)
                                    }
                                }
                            },
                            // Description + Price
                            new StackLayout
                            {
                                HorizontalOptions = LayoutOptions.FillAndExpand,
                                Children =
                                {
                                    new AutoSizeLabel
                                    {
                                        Text = product.LocalizedTitle,
                                        PhoneFontSize = 16
                                    },
                                    new AutoSizeLabel
                                    {
                                        Text = product.LocalizedDescription,
                                        PhoneFontSize = 14
                                    },
                                    new AutoSizeLabel
                                    {
                                        Text = product.Price.ToString("C2", PriceCulture(product.PriceLocaleId)),
                                        PhoneFontSize = 18
                                    }
                                }
                            },
                            // Buy button or check
                            productCheckImage,
                            productBuyButton,
                            activityIndicator
                        }
                    };
                    subsStacklayout.Children.Add(productStackLayout);
                }

                Button restoreButton = new Button
                {
                    VerticalOptions = LayoutOptions.End,
                    Text = Language.InAppPurchases_Restore
                };
                restoreButton.Clicked += RestoreButton_Clicked;

                // An expanding empty view fills the leftover height, which pushes the restore
                // button to the bottom of the page.
                subsStacklayout.Children.Add(new ContentView
                {
                    VerticalOptions = LayoutOptions.FillAndExpand
                });
                subsStacklayout.Children.Add(restoreButton);

                Content = subsStacklayout;

                Title = Language.InAppPurchases_Plans;
            }
            catch (Exception)
            {

            }

            // The receipt lookup runs off the UI thread; SetActiveProduct marshals its status
            // changes back to the main thread, and any exception here is swallowed, so the plans
            // keep their initial buyable state.
            Task.Run(async () =>
            {
                try
                {
                    var receipt = await CredentialsService.GetAppleReceipt();
                    if (receipt != null)
                    {
                        // A null result leaves m_ActiveProductId null and skips the marking;
                        // otherwise the active plan shows as bought and the others are disabled.
                        m_ActiveProductId = AppleReceiptUtils.GetActiveProductFromReceipt(receipt);
                        if (m_ActiveProductId != null)
                        {
                            SetActiveProduct(m_ActiveProductId, true);
                        }
                    }
                }
                catch (Exception)
                {
                }
                return;
            });
        }

        /// <summary>
        /// The transaction handler is attached only while the page is shown and detached in
        /// OnDisappearing, so each appearance adds exactly one subscription.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            DependencyService.Get<IInAppPurchaseManager>().PurchaseTransactionDone += InAppPurchasesPage_PurchaseTransactionDone;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            DependencyService.Get<IInAppPurchaseManager>().PurchaseTransactionDone -= InAppPurchasesPage_PurchaseTransactionDone;
        }

        /// <summary>
        /// Starts the purchase through the platform manager; status changes arrive later through
        /// PurchaseTransactionDone.
        /// </summary>
        void BuyButton_Clicked(object sender, EventArgs e)
        {
            string productId = ((Button)sender).ClassId;
            DependencyService.Get<IInAppPurchaseManager>().Purchase(productId);
            MessagingCenter.Send(this, "InAppPurchaseAction_Buy");
        }

        /// <summary>
        /// Purchasing or deferred marks the transaction's plan as in progress and disables every
        /// other plan; failed returns the display to the previously active plan; any other state
        /// records the transaction's plan as active and leaves the page.
        /// </summary>
        void InAppPurchasesPage_PurchaseTransactionDone(object sender, TransactionEventArgs e)
        {
            if (e.Transaction.TransactionState == ApplePaymentTransactionState.ApplePaymentTransactionStatePurchasing
                || e.Transaction.TransactionState == ApplePaymentTransactionState.ApplePaymentTransactionStateDeferred)
            {
                foreach (var appleProduct in listOfAppleProductstoShow)
                {
                    if (appleProduct.ProductIdentifier == e.Transaction.ProductIdentifier)
                    {
                        appleProduct.BuyStatus = BuyStatusEnum.IsBuying;
                    }
                    else
                    {
                        appleProduct.BuyStatus = BuyStatusEnum.Disabled;
                    }
                }
            }
            else if (e.Transaction.TransactionState == ApplePaymentTransactionState.ApplePaymentTransactionStateFailed)
            {
                // disableOthers is false here, so after a failure the non-active plans become
                // buyable again instead of staying disabled.
                SetActiveProduct(m_ActiveProductId);
            }
            else
            {
                m_ActiveProductId = e.Transaction.ProductIdentifier;
                SetActiveProduct(m_ActiveProductId);
                
                // Pops only when the top page is of this type, so a completion event arriving
                // after navigation has moved on does not remove some other page.
                var stack = Navigation.NavigationStack;
                if(stack.Count > 0)
                {
                    var lastPageInStack = stack[stack.Count - 1];
                    if(lastPageInStack.GetType() == typeof(InAppPurchasesPage))
                    {
                        Navigation.PopAsync();
                    }
                }
                
            }
        }

        /// <summary>
        /// Asks the manager to restore earlier purchases, announces it, and leaves the page at once
        /// without waiting for any transaction result.
        /// </summary>
        void RestoreButton_Clicked(object sender, EventArgs e)
        {
            DependencyService.Get<IInAppPurchaseManager>().Restore();
            MessagingCenter.Send(this, "InAppPurchaseAction_Restore");
            Navigation.PopAsync();
        }

        /// <summary>
        /// Marks the plan with productId as bought and every other plan as buyable; for example,
        /// with the monthly and annual plans and the monthly id, monthly becomes IsBought and
        /// annual becomes CanBeBought. If disableOthers is true and a match was found, a second
        /// pass turns annual into Disabled. If no plan matches, including a null id, all plans end
        /// up buyable.
        /// </summary>
        void SetActiveProduct(string productId, bool disableOthers = false)
        {
            // Runs on the main thread because callers include the background receipt task, and the
            // status setters raise bound property changes.
            Device.BeginInvokeOnMainThread(() =>
            {
                bool isActiveProductFound = false;
                foreach (var appleProduct in listOfAppleProductstoShow)
                {
                    if (appleProduct.ProductIdentifier == productId)
                    {
                        appleProduct.BuyStatus = BuyStatusEnum.IsBought;
                        isActiveProductFound = true;
                    }
                    else
                    {
                        appleProduct.BuyStatus = BuyStatusEnum.CanBeBought;
                    }

                }
                if (isActiveProductFound && disableOthers)
                {
                    foreach (var appleProduct in listOfAppleProductstoShow)
                    {
                        if (appleProduct.ProductIdentifier != productId)
                        {
                            appleProduct.BuyStatus = BuyStatusEnum.Disabled;
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Apple gives locale ids such as "en_US@currency=USD", which CultureInfo does not take as they are
        /// </summary>
        private static CultureInfo PriceCulture(string priceLocaleId)
        {
            try
            {
                // Drops everything from '@' on and swaps underscores for hyphens;
                // "en_US@currency=USD" becomes "en-US", while "en-us" passes unchanged and null is
                // treated as an empty string.
                string name = (priceLocaleId ?? string.Empty).Split('@')[0].Replace('_', '-');
                return new CultureInfo(name);
            }
            catch (CultureNotFoundException)
            {
                // An unrecognized locale name falls back to the invariant culture, so the price
                // still formats instead of throwing out of the constructor.
                return CultureInfo.InvariantCulture;
            }
        }
    }

    /// <summary>
    /// Wraps a plan's data with the bindable visibility flags the page rows use, and derives those
    /// flags from a single BuyStatus value.
    /// </summary>
    public class AppleProductToShow : AppleProduct, INotifyPropertyChanged
    {
        /// <summary>
        /// Starts with an empty handler so that OnPropertyChanged can invoke the event without a
        /// null check even when nothing is bound.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = (sender, e) => { };
        BuyStatusEnum m_BuyStatus;
        /// <summary>
        /// Copies every plan field from the given product into this object, so the row shows the
        /// same data as the source plan.
        /// </summary>
        public AppleProductToShow(AppleProduct appleProduct)
        {
            ProductIdentifier = appleProduct.ProductIdentifier;
            LocalizedDescription = appleProduct.LocalizedDescription;
            LocalizedTitle = appleProduct.LocalizedTitle;
            Price = appleProduct.Price;
            PriceLocaleId = appleProduct.PriceLocaleId;
            SubscriptionGroupIdentifier = appleProduct.SubscriptionGroupIdentifier;
            SubscriptionNumberOfUnits = appleProduct.SubscriptionNumberOfUnits;
            SubscriptionUnit = appleProduct.SubscriptionUnit;
        }

        /// <summary>
        /// Each status turns on at most one flag and clears the other two, which keeps at most one
        /// of button, check mark and spinner visible; any other status, such as Disabled, clears
        /// all three and hides all three controls.
        /// </summary>
        public BuyStatusEnum BuyStatus
        {
            get => m_BuyStatus;
            set
            {
                m_BuyStatus = value;
                switch (m_BuyStatus)
                {
                    case BuyStatusEnum.CanBeBought:
                        CanBeBought = true;
                        IsBought = IsBuying = false;
                        break;

                    case BuyStatusEnum.IsBuying:
                        CanBeBought = IsBought = false;
                        IsBuying = true;
                        break;

                    case BuyStatusEnum.IsBought:
                        IsBuying = CanBeBought = false;
                        IsBought = true;
                        break;

                    default:
                        IsBuying = IsBought = CanBeBought = false;
                        break;
                }

            }
        }


        /// <summary>
        /// Starts true, so before any status is assigned, each plan shows its buy button and hides
        /// the check mark and spinner.
        /// </summary>
        bool m_CanBeBought = true;
        public bool CanBeBought
        {
            get => m_CanBeBought;
            set
            {
                m_CanBeBought = value;
                // The notification is raised on every set, even when the value does not change.
                OnPropertyChanged("CanBeBought");
            }
        }

        bool m_IsBuying;
        public bool IsBuying
        {
            get => m_IsBuying;
            set
            {
                m_IsBuying = value;
                OnPropertyChanged("IsBuying");
            }
        }

        bool m_IsBought;
        public bool IsBought
        {
            get => m_IsBought;
            set
            {
                m_IsBought = value;
                OnPropertyChanged("IsBought");
            }
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // The name passed here must match the binding paths set on the page controls,
            // "CanBeBought", "IsBuying" and "IsBought", for visibility to update.
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

    }


}
