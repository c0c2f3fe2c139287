/*
 * Whether to record a trace, with optional overrides for the trace subfolder and the in and out
 * file names.
 */
namespace Torvoza.Mobile.Library.GNSSDriver
{
    public interface IGNSSDriverTraceConfig
    {
        bool RecordTrace { get; set; }
        string TraceSubFolderOverride { get; set; }
        string TraceInFileOverride { get; set; }
        string TraceOutFileOverrride { get; set; }
    }
}
