/*
 * Sync operations: Unknown is -999 and None is 0, then AllData 1 through ProjectUserData 4.
 */
namespace Torvoza.Common.Project
{
    public enum SynchroOperation
    {
        Unknown = -999,
        None = 0,
        AllData,
        NoSync,
        ProjectData,
        ProjectUserData
    }
}
