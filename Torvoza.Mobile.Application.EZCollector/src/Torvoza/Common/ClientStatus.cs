/*
 * Account states numbered in order, from None (0) through Suspended (6).
 */
namespace Torvoza.Common
{
    public enum ClientStatus
    {
        None = 0,
        Demo,
        DemoExpired,
        Paid,
        PaidExpired,
        Inactive,
        Suspended
    }
}
