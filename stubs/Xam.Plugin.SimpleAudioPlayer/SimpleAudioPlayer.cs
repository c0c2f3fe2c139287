// Stand-in for Plugin.SimpleAudioPlayer: ISimpleAudioPlayer reads the WAV header for the sound's length and plays silently, keeping position, looping and PlaybackEnded by the clock.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace Plugin.SimpleAudioPlayer
{
    public static class CrossSimpleAudioPlayer
    {
        static readonly Lazy<ISimpleAudioPlayer> s_Implementation = new Lazy<ISimpleAudioPlayer>(CreateSimpleAudioPlayer);

        public static ISimpleAudioPlayer Current => s_Implementation.Value;

        public static ISimpleAudioPlayer CreateSimpleAudioPlayer() => new SimpleAudioPlayerImplementation();
    }

    public interface ISimpleAudioPlayer : IDisposable
    {
        event EventHandler PlaybackEnded;

        /// <summary>In seconds.</summary>
        double Duration { get; }

        /// <summary>In seconds.</summary>
        double CurrentPosition { get; }

        double Volume { get; set; }

        double Balance { get; set; }

        bool IsPlaying { get; }

        bool Loop { get; set; }

        bool CanSeek { get; }

        bool Load(Stream audioStream);

        bool Load(string fileName);

        void Play();

        void Pause();

        void Stop();

        void Seek(double position);
    }

    public class SimpleAudioPlayerImplementation : ISimpleAudioPlayer
    {
        readonly object m_Lock = new object();
        readonly Stopwatch m_Clock = new Stopwatch();
        Timer m_EndTimer;
        double m_Duration;
        double m_StartPosition;
        double m_Volume = 0.5;
        double m_Balance;
        bool m_Loop;
        bool m_Loaded;

        public event EventHandler PlaybackEnded;

        /// <summary>How many times Play has started the sound, for a run to read.</summary>
        public int PlayCount { get; private set; }

        public double Duration
        {
            get { lock (m_Lock) return m_Duration; }
        }

        public double CurrentPosition
        {
            get { lock (m_Lock) return Position(); }
        }

        public double Volume
        {
            get { lock (m_Lock) return m_Volume; }
            set { lock (m_Lock) m_Volume = Math.Max(0, Math.Min(1, value)); }
        }

        public double Balance
        {
            get { lock (m_Lock) return m_Balance; }
            set { lock (m_Lock) m_Balance = Math.Max(-1, Math.Min(1, value)); }
        }

        public bool IsPlaying
        {
            get { lock (m_Lock) return m_Clock.IsRunning && (m_Loop || m_StartPosition + m_Clock.Elapsed.TotalSeconds < m_Duration); }
        }

        public bool Loop
        {
            get { lock (m_Lock) return m_Loop; }
            set
            {
                lock (m_Lock)
                {
                    if (m_Loop == value)
                        return;
                    // Keep the place in the sound and re-time its end.
                    m_StartPosition = Position();
                    if (m_Clock.IsRunning)
                        m_Clock.Restart();
                    m_Loop = value;
                    ArmEndTimer();
                }
            }
        }

        public bool CanSeek => true;

        /// <summary>Reads the sound; false (and nothing loaded) when there is none or it is not a WAV file.</summary>
        public bool Load(Stream audioStream)
        {
            lock (m_Lock)
            {
                StopClock();
                m_Loaded = false;
                m_Duration = 0;
                if (audioStream == null)
                    return false;
                // Only a RIFF WAVE stream whose fmt chunk comes before its data chunk gives a
                // length, so any other format fails to load here, whereas the plugin passes the
                // sound to the platform's player, which also takes compressed formats such as MP3.
                double? duration = ReadWavDuration(audioStream);
                if (duration == null)
                    return false;
                m_Duration = duration.Value;
                m_Loaded = true;
                return true;
            }
        }

        /// <summary>Android reads the name from the app's assets: here a path, or a file beside the program.</summary>
        public bool Load(string fileName)
        {
            string path = File.Exists(fileName) ? fileName : Path.Combine(AppContext.BaseDirectory, fileName ?? string.Empty);
            if (!File.Exists(path))
                return false;
            using (FileStream stream = File.OpenRead(path))
                return Load(stream);
        }

        public void Play()
        {
            lock (m_Lock)
            {
                if (!m_Loaded)
                    return;
                if (m_Clock.IsRunning)
                {
                    // Android restarts a sound that is playing.
                    m_Clock.Reset();
                    m_StartPosition = 0;
                }
                else if (!m_Loop && m_StartPosition >= m_Duration)
                {
                    m_StartPosition = 0;
                }
                m_Clock.Start();
                PlayCount++;
                ArmEndTimer();
            }
        }

        public void Pause()
        {
            lock (m_Lock)
            {
                m_StartPosition = Position();
                StopClock();
            }
        }

        public void Stop()
        {
            lock (m_Lock)
            {
                StopClock();
                m_StartPosition = 0;
            }
        }

        public void Seek(double position)
        {
            lock (m_Lock)
            {
                m_StartPosition = Math.Max(0, Math.Min(m_Duration, position));
                if (m_Clock.IsRunning)
                    m_Clock.Restart();
                ArmEndTimer();
            }
        }

        public void Dispose()
        {
            lock (m_Lock)
            {
                StopClock();
                m_Loaded = false;
            }
        }

        double Position()
        {
            double position = m_StartPosition + m_Clock.Elapsed.TotalSeconds;
            if (m_Loop && m_Duration > 0)
                return position % m_Duration;
            return Math.Min(position, m_Duration);
        }

        void StopClock()
        {
            m_Clock.Reset();
            m_EndTimer?.Dispose();
            m_EndTimer = null;
        }

        void ArmEndTimer()
        {
            m_EndTimer?.Dispose();
            m_EndTimer = null;
            if (!m_Clock.IsRunning || m_Loop)
                return;
            double left = Math.Max(0, m_Duration - Position());
            Timer timer = null;
            timer = new Timer(_ => Ended(timer), null, TimeSpan.FromSeconds(left), Timeout.InfiniteTimeSpan);
            m_EndTimer = timer;
        }

        void Ended(Timer timer)
        {
            lock (m_Lock)
            {
                if (m_EndTimer != timer)
                    return;
                m_StartPosition = m_Duration;
                StopClock();
            }
            PlaybackEnded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>The length of a RIFF WAVE sound in seconds: the data chunk's size over the fmt chunk's byte rate.</summary>
        static double? ReadWavDuration(Stream stream)
        {
            using (var reader = new BinaryReader(stream, Encoding.ASCII, true))
            {
                try
                {
                    if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "RIFF")
                        return null;
                    reader.ReadUInt32();
                    if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "WAVE")
                        return null;
                    uint byteRate = 0;
                    while (true)
                    {
                        string id = Encoding.ASCII.GetString(reader.ReadBytes(4));
                        if (id.Length < 4)
                            return null;
                        uint size = reader.ReadUInt32();
                        if (id == "fmt ")
                        {
                            byte[] format = reader.ReadBytes((int)size);
                            if (format.Length < 12)
                                return null;
                            byteRate = BitConverter.ToUInt32(format, 8);
                        }
                        else if (id == "data")
                        {
                            return byteRate == 0 ? (double?)null : (double)size / byteRate;
                        }
                        else
                        {
                            reader.ReadBytes((int)size);
                        }
                        if (size % 2 == 1)
                            reader.ReadByte();
                    }
                }
                catch (EndOfStreamException)
                {
                    return null;
                }
            }
        }
    }
}
