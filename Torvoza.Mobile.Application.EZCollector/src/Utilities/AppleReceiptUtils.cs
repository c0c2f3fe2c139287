using System;
using System.Linq;
using Torvoza.Common.Pomme;

namespace Torvoza.Mobile.Application.EZCollector.Utilities
{
    /// <summary>
    /// Reads the state of the app's subscription from an Apple receipt validated by the server.
    /// Only a valid receipt holding a subscription that is neither refunded nor expired counts as paid.
    /// </summary>
    public static class AppleReceiptUtils
    {
        public static ApplePurchaseStatusEnum GetPurchaseStatusFromReceipt(PommeReceipt receipt)
        {
            PommePurchase latest = GetLatestSubscription(receipt);
            if (latest == null)
            {
                return ApplePurchaseStatusEnum.NoAppPurchase;
            }

            // Cancellation is checked before expiry, so a refunded subscription reads as Canceled
            // even before its end date.
            if (latest.CancellationDateUtc.HasValue)
            {
                return ApplePurchaseStatusEnum.Canceled;
            }

            // Value cannot be missing here, because only purchases with an expiry date are kept.
            // An expiry exactly equal to now counts as expired.
            if (latest.ExpiresDateUtc.Value > DateTime.UtcNow)
            {
                return ApplePurchaseStatusEnum.Active;
            }

            return ApplePurchaseStatusEnum.Expired;
        }

        /// <returns>The product of the active subscription, or null when none is active</returns>
        public static string GetActiveProductFromReceipt(PommeReceipt receipt)
        {
            if (GetPurchaseStatusFromReceipt(receipt) != ApplePurchaseStatusEnum.Active)
            {
                return null;
            }

            // Cannot be null here, since Active requires a latest subscription.
            return GetLatestSubscription(receipt).ProductId;
        }

        // The subscription purchase that ends last; purchases without an end date are not subscriptions.
        private static PommePurchase GetLatestSubscription(PommeReceipt receipt)
        {
            // Any non-zero receipt status is treated as having no purchase.
            if (receipt == null || receipt.Status != 0)
            {
                return null;
            }

            return receipt.Purchases.Where(x => x.ExpiresDateUtc.HasValue && !string.IsNullOrEmpty(x.ProductId))
                                    .OrderByDescending(x => x.ExpiresDateUtc.Value)
                                    .FirstOrDefault();
        }
    }
}
