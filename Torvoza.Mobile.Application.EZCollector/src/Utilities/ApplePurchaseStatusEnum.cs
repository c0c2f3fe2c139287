/*
 * Purchase states: values 0 to 3 form one run, and the three states named for purchasing, failure
 * or pending receipt sit apart at 10, 11 and 13.
 */
namespace Torvoza.Mobile.Application.EZCollector.Utilities
{
    public enum ApplePurchaseStatusEnum
    {
        NoAppPurchase = 0,
        Canceled = 1,
        Expired = 2,
        Active = 3,
        PuchaseFailedOrDeferred = 10,
        IsPurchasing = 11,
        PurchasedReceiptPending = 13
    }
}
