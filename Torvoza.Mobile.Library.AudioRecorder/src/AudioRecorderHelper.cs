/*
 * Looks up the registered accessor through DependencyService on every call and returns its
 * recorder, or null if no accessor is registered.
 */
using Xamarin.Forms;

namespace Torvoza.Mobile.Library.AudioRecorder
{
    public class AudioRecorderHelper
    {
        public IAudioRecorder GetAudioRecorder()
        {
            m_Access = DependencyService.Get<IAudioRecorderAccessor>();
            return m_Access?.GetAudioRecorder();
        }

        private IAudioRecorderAccessor m_Access = DependencyService.Get<IAudioRecorderAccessor>();
    }
}
