/*
 * Reports the version, build number and build date as strings, and whether a build date exists.
 */
namespace Torvoza.Mobile.Application.EZCollector.Interfaces
{
    public interface VersionAndBuildInfo
    {
        string GetVersionNumber();
        string GetBuildNumber();
        string GetBuildDate();
        bool HaveBuildDate();
    }
}
