// Stand-in for Android.Media's MediaRecorder: the microphone records silence, written as a 16-bit mono WAV file when it stops.
using System;
using System.IO;

namespace Android.Media
{
    public enum AudioSource { Default, Mic }

    public enum OutputFormat { Default, ThreeGpp, Mpeg4 }

    public enum AudioEncoder { Default, AmrNb, AmrWb, Aac }

    public class MediaRecorder : Java.Lang.Object
    {
        string m_File;
        int m_SamplingRate = 8000;
        DateTime m_Started;
        bool m_Prepared;

        public void SetAudioSource(AudioSource source)
        {
        }

        /// <summary>
        /// Ignored, like the source and encoder: the file is always a 16-bit mono PCM WAV, whatever
        /// was asked for.
        /// </summary>
        public void SetOutputFormat(OutputFormat format)
        {
        }

        public void SetAudioEncoder(AudioEncoder encoder)
        {
        }

        public void SetAudioSamplingRate(int samplingRate)
        {
            m_SamplingRate = samplingRate;
        }

        public void SetOutputFile(string path)
        {
            m_File = path;
        }

        public void Prepare()
        {
            if (m_File == null)
                throw new Java.Interop.JavaException("No output file specified");
            m_Prepared = true;
        }

        public void Start()
        {
            if (!m_Prepared)
                throw new Java.Interop.JavaException("start called in an invalid state");
            m_Started = DateTime.UtcNow;
        }

        public void Stop()
        {
            if (m_Started == default(DateTime))
                throw new Java.Interop.JavaException("stop called in an invalid state");
            // Android's Stop throws if no audio arrived; here even a short recording gives at
            // least 0.1 s of silence, for example 800 samples at 8000 Hz.
            int samples = (int)(Math.Max(0.1, (DateTime.UtcNow - m_Started).TotalSeconds) * m_SamplingRate);
            using (var writer = new BinaryWriter(File.Create(m_File)))
            {
                writer.Write("RIFF".ToCharArray());
                writer.Write(36 + samples * 2);
                writer.Write("WAVEfmt ".ToCharArray());
                writer.Write(16);
                writer.Write((short)1);
                writer.Write((short)1);
                writer.Write(m_SamplingRate);
                writer.Write(m_SamplingRate * 2);
                writer.Write((short)2);
                writer.Write((short)16);
                writer.Write("data".ToCharArray());
                writer.Write(samples * 2);
                writer.Write(new byte[samples * 2]);
            }
            m_Started = default(DateTime);
        }

        public void Reset()
        {
            m_File = null;
            m_Prepared = false;
            m_Started = default(DateTime);
        }

        public void Release()
        {
            Reset();
        }
    }
}
