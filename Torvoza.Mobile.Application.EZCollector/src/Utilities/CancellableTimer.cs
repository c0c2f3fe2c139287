using System;
using System.Threading;
using Xamarin.Forms;

namespace Torvoza.Mobile.Application.EZCollector.Utilities
{
    /// <summary>
    /// A one-shot or periodic timer on the main thread, which can be stopped and started again.
    /// </summary>
    public class CancellableTimer
    {
        /// <summary>
        /// Delay of each run; for a repeating timer also the delay between two callbacks.
        /// </summary>
        private readonly TimeSpan m_Interval;
        private readonly Action m_Callback;
        private readonly bool m_Repeat;

        // Cancellation of the current run; null when the timer is not running
        private CancellationTokenSource m_Cancellation;

        /// <param name="interval">Delay before the callback, and between two callbacks when repeating</param>
        /// <param name="callback">Action run on the main thread</param>
        /// <param name="repeat">Run the callback every interval until stopped, instead of once</param>
        /// <param name="startNow">Start the timer right away</param>
        public CancellableTimer(TimeSpan interval, Action callback, bool repeat = false, bool startNow = false)
        {
            m_Interval = interval;
            m_Callback = callback ?? throw new ArgumentNullException(nameof(callback));
            m_Repeat = repeat;

            if (startNow)
            {
                Start();
            }
        }

        /// <summary>
        /// A one-shot timer reads as not running from the moment its callback starts.
        /// </summary>
        public bool IsRunning => Volatile.Read(ref m_Cancellation) != null;

        /// <summary>
        /// Starts the timer; a running timer starts over.
        /// </summary>
        public void Start()
        {
            var cancellation = new CancellationTokenSource();
            // Swapping in this run's source cancels the previous run, whose pending tick then
            // returns false. Each tick checks only the source it captured, so an old run never
            // stops a newer one.
            Interlocked.Exchange(ref m_Cancellation, cancellation)?.Cancel();

            // Device.StartTimer runs the lambda on the main thread and repeats it for as long as
            // it returns true.
            Device.StartTimer(m_Interval, () =>
            {
                if (cancellation.IsCancellationRequested)
                {
                    return false;
                }

                if (!m_Repeat)
                {
                    // A one-shot timer is over before its callback, which may start it again
                    Interlocked.CompareExchange(ref m_Cancellation, null, cancellation);
                }

                m_Callback();

                // Checked again because the callback may have called Stop or Start, which cancels
                // this run.
                return m_Repeat && !cancellation.IsCancellationRequested;
            });
        }

        /// <summary>
        /// Stops the timer; its callback does not run any more.
        /// </summary>
        public void Stop()
        {
            Interlocked.Exchange(ref m_Cancellation, null)?.Cancel();
        }
    }
}
