/*
 * Recorder contract: an asynchronous RecordAsync that returns a Stream, plus Stop and an
 * IsRecording flag.
 */
using System.IO;
using System.Threading.Tasks;

namespace Torvoza.Mobile.Library.AudioRecorder
{
    public interface IAudioRecorder
    {
        Task<Stream> RecordAsync();
        void Stop();

        bool IsRecording { get; }
    }
}
