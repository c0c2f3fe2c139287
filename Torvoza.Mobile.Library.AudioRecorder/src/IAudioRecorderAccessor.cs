/*
 * Hook that DependencyService resolves so that AudioRecorderHelper can obtain an IAudioRecorder
 * instance.
 */
namespace Torvoza.Mobile.Library.AudioRecorder
{
    public interface IAudioRecorderAccessor
    {
        IAudioRecorder GetAudioRecorder();
    }
}
