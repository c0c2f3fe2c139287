/*
 * Sync steps numbered 0 to 7 in the order listed: setup, two analysis steps, two uploads, then
 * three downloads.
 */
namespace Torvoza.Mobile.Application.EZCollector.DataManagement
{
    public enum SyncStepEnum
    {
        LOCAL_SETUP = 0,
        ANALYSIS_FILESVERSIONS = 1,
        ANALYSIS_LASTUPDATE = 2,
        DATABASE_UPLOAD = 3,
        FILE_UPLOAD = 4,
        XML_DOWNLOAD = 5,
        DATABASE_DOWNLOAD = 6,
        FILE_DOWNLOAD = 7
    }
}
