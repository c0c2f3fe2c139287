/*
 * Session errors: Unknown is -999 and None is 0, then NoFeature 1 through UpgradeRequired 5.
 */
namespace Torvoza.Common.Session
{
    public enum SessionError
    {
        Unknown = -999,
        None = 0,
        NoFeature,
        NoRawData,
        AlreadyProcessed,
        Removed,
        UpgradeRequired
    }
}
