/*
 * Records microphone audio on Android into a per-instance temporary MPEG-4/AAC file at 16 kHz.
 * RecordAsync starts the native recorder and returns a pending task. Stop stops and releases the
 * recorder, then completes that task with a read stream over the file, or faults it if stopping
 * failed. Stop relies on RecordAsync having created the task.
 */
using Android.Media;
using System.IO;
using System.Threading.Tasks;
using System;

namespace Torvoza.Mobile.Library.AudioRecorder.Droid
{
    internal class AudioRecorderDroid : IAudioRecorder, IDisposable
    {
        private MediaRecorder _recorder;
        private TaskCompletionSource<Stream> _recordTask;
        /// <summary>
        /// The GUID is in "N" form (32 hex digits), and every recording of this instance reuses
        /// this path.
        /// </summary>
        private readonly string _filePath;

        public AudioRecorderDroid()
        {
            _filePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        }

        public bool IsRecording { get; private set; }

        private void StartRecorder()
        {
            try
            {
                // Each take starts from a fresh empty file, so no bytes from an earlier take
                // remain.
                if (File.Exists(_filePath))
                {
                    File.Delete(_filePath);
                }

                var file = new Java.IO.File(_filePath);
                file.CreateNewFile();

                if (_recorder == null)
                {
                    _recorder = new MediaRecorder();
                }
                else
                {
                    _recorder.Reset();
                }

                // MediaRecorder needs this order: source, then format and encoder, then output
                // file, then Prepare, then Start.
                _recorder.SetAudioSource(AudioSource.Mic);
                SetupRecorder();
                _recorder.SetOutputFile(_filePath);

                _recorder.Prepare();
                _recorder.Start();
            }
            catch (Java.Interop.JavaException ex)
            {
                throw new RecorderException(ex);
            }
            catch (System.Exception ex)
            {
                throw new RecorderException(ex);
            }
        }

        private void SetupRecorder()
        {
            _recorder.SetOutputFormat(OutputFormat.Mpeg4);
            _recorder.SetAudioEncoder(AudioEncoder.Aac);
            _recorder.SetAudioSamplingRate(16000);
        }

        private void StopRecorder()
        {
            try
            {
                if (_recorder != null)
                {
                    // Nulling after Release makes the next StartRecorder build a new recorder
                    // instead of resetting a released one.
                    _recorder.Stop();
                    _recorder.Release();
                    _recorder = null;
                }
                IsRecording = false;
            }
            catch (Java.Interop.JavaException ex)
            {
                throw new RecorderException(ex);
            }
            catch (System.Exception ex)
            {
                throw new RecorderException(ex);
            }
        }

        public Task<Stream> RecordAsync()
        {
            IsRecording = true;

            StartRecorder();
            // The task is created only after a successful start, so start failures throw to the
            // caller rather than faulting a task.
            _recordTask = new TaskCompletionSource<Stream>();
            return _recordTask.Task;
        }

        public void Stop()
        {
            try
            {
                StopRecorder();
            }
            catch (System.Exception ex)
            {
                _recordTask?.TrySetException(ex);
                throw;
            }
            // If the file is missing, the task completes with a null stream.
            FileStream stream = File.Exists(_filePath) ? File.OpenRead(_filePath) : null;
            stream?.Seek(0, SeekOrigin.Begin);
            _recordTask.TrySetResult(stream);
            // On Android's Linux file system, the already-open stream can still read the data
            // after the file name is deleted.
            File.Delete(_filePath);
        }

        public void Dispose()
        {
            _recorder?.Dispose();
        }
    }
}
