using Torvoza.Mobile.Application.EZCollector.Utilities;
using System;
using System.Collections.Generic;

namespace Torvoza.Mobile.Application.EZCollector.Interfaces
{
    /// <summary>
    /// No values are explicit, so these number 0 to 4 in declared order, and reordering them
    /// changes the numbers.
    /// </summary>
    public enum ApplePaymentTransactionState
    {
        ApplePaymentTransactionStatePurchasing,
        ApplePaymentTransactionStatePurchased,
        ApplePaymentTransactionStateFailed,
        ApplePaymentTransactionStateRestored,
        ApplePaymentTransactionStateDeferred
    }

    /// <summary>
    /// The implicit values 0 to 3 follow this order, which does not sort by period length because
    /// Month comes before Week.
    /// </summary>
    public enum AppleProductPeriodUnit
    {
        AppleProductPeriodUnitDay,
        AppleProductPeriodUnitMonth,
        AppleProductPeriodUnitWeek,
        AppleProductPeriodUnitYear
    }

    /// <summary>
    /// FetchProducts, Purchase, FetchReceipt and Restore return void, so their outcomes are raised
    /// as the events declared below.
    /// </summary>
    public interface IInAppPurchaseManager
    {
        /// <summary>
        /// Check if the device can make payments.
        /// (e.g. can be blocked by restrictions, or not available for iPad).
        /// </summary>
        /// <returns>If Payement allowed</returns>
        bool CanMakePayments();
        /// <summary>
        /// Get a list of product from App Store
        /// </summary>
        void FetchProducts(IEnumerable<string> productIds, string productsJson = "");
        /// <summary>
        /// Returns AppleProduct items; note that productsJson on FetchProducts defaults to an empty
        /// string.
        /// </summary>
        IEnumerable<AppleProduct> GetProducts();
        /// <summary>
        /// Purchase the product with the given product id string.
        /// </summary>
        /// <param name="productId"></param>
        void Purchase(string productId);

        /// <summary>
        /// Refresh the Purchase receipt.
        /// </summary>
        void FetchReceipt();
        /// <summary>
        /// Gets the receipt from App Store.
        /// </summary>
        string GetReceipt();

        /// <summary>
        /// Restores puchases.
        /// </summary>
        void Restore();

        /// <summary>
        /// Raised when fetching the product list has completed.
        /// EventArgs contains the products list.
        /// </summary>
        event EventHandler<ProductEventArgs> ProductsFetched;
        /// <summary>
        /// Raised when the product purchase has completed.
        /// </summary>
        event EventHandler<TransactionEventArgs> PurchaseTransactionDone;
        /// <summary>
        /// Raised when when a receipt is refreshed.
        /// EventArgs contains the receipt as a string.
        /// </summary>
        event EventHandler<ReceiptRefreshEventArgs> ReceiptRefreshed;
        /// <summary>
        /// Raised when the receipt could not be refreshed off the App Store.
        /// </summary>
        event EventHandler ReceiptRefreshFailed;
        /// <summary>
        /// Raised when products could not be retrived from the App Store.
        /// </summary>
        event EventHandler ProductRequestFailed;
        /// <summary>
        /// Raised when purchases could not be restored off the App Store.
        /// </summary>
        event EventHandler RestorePurchasesFailed;
    }
}
