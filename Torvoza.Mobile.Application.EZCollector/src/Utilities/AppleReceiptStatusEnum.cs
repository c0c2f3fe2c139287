/*
 * Receipt status codes: Unknown is -1, ValidReceipt is 0 and ValidReceiptDifferentClient is 1000.
 */
namespace Torvoza.Mobile.Application.EZCollector.Utilities
{
    public enum AppleReceiptStatusEnum
    {
        Unknown = -1,
        ValidReceipt = 0,
        ValidReceiptDifferentClient = 1000
    }
}
