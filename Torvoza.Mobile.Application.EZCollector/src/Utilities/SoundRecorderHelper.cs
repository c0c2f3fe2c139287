/*
 * Wraps a platform audio recorder: it records on a background task into a stream, then copies that
 * stream into a file chosen with SetRecorderFile. SetRecorderFile must be called before
 * StopAndSaveRecording for anything to be saved.
 */
using System;
using System.IO;
using System.Threading.Tasks;

using Torvoza.Mobile.Library.AudioRecorder;
using Torvoza.Mobile.Library.FileAccess;

namespace Torvoza.Mobile.Application.EZCollector.Utilities
{
    public class SoundRecorderHelper
    {
        private readonly IAudioRecorder recordService;

        private Stream recordStream;
        private IFile recordFile;

        public SoundRecorderHelper()
        {
            var helper = new AudioRecorderHelper();
            recordService = helper.GetAudioRecorder();
        }

        public bool IsRecording => recordService != null && recordService.IsRecording;

        public DateTime RecordingTime { get; private set; }

        public string FilePath => recordFile?.Path;

        public string FileName => recordFile?.Name;

        public void SetRecorderFile(IFile recordFileToUse)
        {
            recordFile = recordFileToUse;
        }

        /// <summary>
        /// Returns at once. The stream field is assigned only when RecordAsync completes on the
        /// thread pool, and RecordingTime marks when the start was requested.
        /// </summary>
        public void StartRecording()
        {
            RecordingTime = DateTime.Now;

            Task.Run(async () =>
            {
                if (recordService != null)
                {
                    recordStream = await recordService.RecordAsync();
                }
            });
        }

        public void StopAndDiscardRecording()
        {
            recordService?.Stop();
        }

        /// <summary>
        /// Returns true only if both the file and the stream exist and the copy succeeds. If the
        /// stream is still unset after the 300 ms wait, or any exception occurs, it returns false.
        /// </summary>
        public async Task<bool> StopAndSaveRecording()
        {
            recordService?.Stop();

            await Task.Delay(300);

            if (recordFile != null && recordStream != null)
            {
                try
                {
                    using (Stream recordFileStream = await recordFile.OpenAsync(OpenFileAccess.ReadWrite))
                    {
                        // Rewinds the stream so the copy starts from its beginning.
                        recordStream.Seek(0, SeekOrigin.Begin);

                        await recordStream.CopyToAsync(recordFileStream);

                        return true;
                    }
                }
                catch
                {
                }
            }

            return false;
        }
    }
}
