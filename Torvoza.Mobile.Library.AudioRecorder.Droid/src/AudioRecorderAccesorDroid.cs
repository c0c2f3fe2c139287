/*
 * Registers with the Xamarin.Forms dependency service a factory that returns a new Android audio
 * recorder on every request.
 */
[assembly: Xamarin.Forms.Dependency(typeof(Torvoza.Mobile.Library.AudioRecorder.Droid.AudioRecorderAccesorDroid))]

namespace Torvoza.Mobile.Library.AudioRecorder.Droid
{
    public class AudioRecorderAccesorDroid : IAudioRecorderAccessor
    {
        public IAudioRecorder GetAudioRecorder()
        {
            return new AudioRecorderDroid();
        }
    }
}
