/*
 * Settings for replaying recorded receiver data from a file: folder, subfolder, file name, and
 * replay rate in bytes per second.
 */
using Torvoza.Mobile.Library.FileAccess;

namespace Torvoza.Mobile.Library.GNSSDriver
{
    public interface IGNSSDriverPlaybackConfig
    {
        FileAccessor_FolderEnum PlaybackFolder { get; set; }   
        string PlaybackSubFolder { get; set; }
        string PlaybackFile { get; set; }
        int PlaybackBytesPersSecond { get; set; }
    }
}
