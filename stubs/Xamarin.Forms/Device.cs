// Stands in for Xamarin.Forms.Device (an Android phone) and its main thread: a dispatcher a host pumps, OnPlatform/OnIdiom.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    public static class Device
    {
        public const string iOS = "iOS";
        public const string Android = "Android";
        public const string UWP = "UWP";
        public const string macOS = "macOS";
        public const string GTK = "GTK";
        public const string Tizen = "Tizen";
        public const string WPF = "WPF";

        static readonly List<Timer> s_timers = new List<Timer>();
        static IReadOnlyList<string> s_flags = new List<string>();

        /// <summary>
        /// Always Android in this stub, as nothing sets it; Xamarin.Forms reports the platform the
        /// app actually runs on.
        /// </summary>
        public static string RuntimePlatform { get; private set; } = Android;
        public static TargetIdiom Idiom { get; internal set; } = TargetIdiom.Phone;
        public static FlowDirection FlowDirection { get; internal set; } = FlowDirection.LeftToRight;
        public static IReadOnlyList<string> Flags => s_flags;

        // True when a main thread is attached (see MainThreadDispatcher) and the caller runs on another thread.
        public static bool IsInvokeRequired => MainThreadDispatcher.IsInvokeRequired;

        [EditorBrowsable(EditorBrowsableState.Never)]
        public static void SetIdiom(TargetIdiom value) => Idiom = value;

        [EditorBrowsable(EditorBrowsableState.Never)]
        public static void SetTargetIdiom(TargetIdiom value) => Idiom = value;

        [EditorBrowsable(EditorBrowsableState.Never)]
        public static void SetFlowDirection(FlowDirection value) => FlowDirection = value;

        public static void SetFlags(IReadOnlyList<string> flags)
        {
            s_flags = flags ?? new List<string>();
        }

        public static void BeginInvokeOnMainThread(Action action)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));
            MainThreadDispatcher.Post(action);
        }

        public static Task<T> InvokeOnMainThreadAsync<T>(Func<T> func)
        {
            var tcs = new TaskCompletionSource<T>();
            BeginInvokeOnMainThread(() =>
            {
                try
                {
                    tcs.SetResult(func());
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            });
            return tcs.Task;
        }

        public static Task InvokeOnMainThreadAsync(Action action)
        {
            return InvokeOnMainThreadAsync(() =>
            {
                action();
                return (object)null;
            });
        }

        public static Task<T> InvokeOnMainThreadAsync<T>(Func<Task<T>> funcTask)
        {
            var tcs = new TaskCompletionSource<T>();
            BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    tcs.SetResult(await funcTask().ConfigureAwait(false));
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            });
            return tcs.Task;
        }

        public static Task InvokeOnMainThreadAsync(Func<Task> funcTask)
        {
            return InvokeOnMainThreadAsync(async () =>
            {
                await funcTask().ConfigureAwait(false);
                return (object)null;
            });
        }

        public static Task<SynchronizationContext> GetMainThreadSynchronizationContextAsync()
        {
            return InvokeOnMainThreadAsync(() => SynchronizationContext.Current ?? MainThreadDispatcher.SynchronizationContext);
        }

        // Calls the callback on the main thread every interval while it returns true.
        public static void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            if (callback == null)
                throw new ArgumentNullException(nameof(callback));
            if (MainThreadDispatcher.IsAttached)
            {
                void Tick()
                {
                    if (callback())
                        MainThreadDispatcher.Post(Tick, interval);
                }
                MainThreadDispatcher.Post(Tick, interval);
                return;
            }
            // No main thread: the timer's own thread runs the callback.
            Timer timer = null;
            int running = 0;
            // With no main thread attached, the callback runs on a thread-pool timer thread rather
            // than on the UI thread as in Xamarin.Forms, and a tick that fires while the previous
            // call is still running is dropped by the running flag instead of being queued.
            timer = new Timer(_ =>
            {
                if (Interlocked.Exchange(ref running, 1) == 1)
                    return;
                bool again;
                try
                {
                    again = callback();
                }
                finally
                {
                    Interlocked.Exchange(ref running, 0);
                }
                if (!again)
                {
                    lock (s_timers)
                        s_timers.Remove(timer);
                    timer.Dispose();
                }
            });
            lock (s_timers)
                s_timers.Add(timer);
            timer.Change(interval, interval);
        }

        public static void OpenUri(Uri uri)
        {
            // Nothing is opened here, unlike Xamarin.Forms, which hands the URI to the platform;
            // the URI is only appended to OpenedUris.All under its lock.
            lock (OpenedUris.All)
                OpenedUris.All.Add(uri);
        }

        public static double GetNamedSize(NamedSize size, Element targetElement) => GetNamedSize(size, targetElement?.GetType());

        public static double GetNamedSize(NamedSize size, Type targetElementType) => GetNamedSize(size, targetElementType, false);

        // Sizes Xamarin.Forms gives on Android.
        public static double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Default:
                    return 14;
                case NamedSize.Micro:
                    return 10;
                case NamedSize.Small:
                    return 14;
                case NamedSize.Medium:
                    return 17;
                case NamedSize.Large:
                    return 22;
                case NamedSize.Body:
                    return 16;
                case NamedSize.Caption:
                    return 12;
                case NamedSize.Header:
                    return 96;
                case NamedSize.Subtitle:
                    return 16;
                case NamedSize.Title:
                    return 24;
                default:
                    throw new ArgumentOutOfRangeException(nameof(size));
            }
        }
    }

    [ContentProperty("Platforms")]
    public class OnPlatform<T>
    {
        bool m_HasDefault;
        T m_Default;

        public OnPlatform()
        {
            Platforms = new List<On>();
        }

        public T Default
        {
            get { return m_Default; }
            set
            {
                m_HasDefault = true;
                m_Default = value;
            }
        }

        public IList<On> Platforms { get; private set; }

        public static implicit operator T(OnPlatform<T> onPlatform)
        {
            foreach (On on in onPlatform.Platforms)
            {
                if (on.Platform == null || !on.Platform.Contains(Device.RuntimePlatform))
                    continue;
                object value = on.Value;
                if (value is T typed)
                    return typed;
                if (value is string text)
                {
                    TypeConverter converter = TypeConversionHelper.GetConverter(typeof(T));
                    if (converter != null)
                        return (T)converter.ConvertFromInvariantString(text);
                }
                object converted = value;
                if (BindableProperty.TryConvertTo(ref converted, typeof(T)))
                    return (T)converted;
            }
            return onPlatform.m_HasDefault ? onPlatform.m_Default : default(T);
        }
    }

    [ContentProperty("Value")]
    public class On
    {
        [TypeConverter(typeof(ListStringTypeConverter))]
        public IList<string> Platform { get; set; }
        public object Value { get; set; }
    }

    public sealed class OnIdiom<T>
    {
        bool m_IsDefaultSet;
        T m_Default;

        public T Phone { get; set; }
        public T Tablet { get; set; }
        public T Desktop { get; set; }
        public T TV { get; set; }
        public T Watch { get; set; }

        public T Default
        {
            get { return m_Default; }
            set
            {
                m_IsDefaultSet = true;
                m_Default = value;
            }
        }

        public static implicit operator T(OnIdiom<T> onIdiom)
        {
            // Each idiom returns its own property even when it was never set, so an unset Phone
            // gives default(T) and Default is used only for an idiom not listed here; in
            // Xamarin.Forms an idiom left unset falls back to Default.
            switch (Device.Idiom)
            {
                case TargetIdiom.Phone:
                    return onIdiom.Phone;
                case TargetIdiom.Tablet:
                    return onIdiom.Tablet;
                case TargetIdiom.Desktop:
                    return onIdiom.Desktop;
                case TargetIdiom.TV:
                    return onIdiom.TV;
                case TargetIdiom.Watch:
                    return onIdiom.Watch;
                default:
                    return onIdiom.m_IsDefaultSet ? onIdiom.m_Default : onIdiom.Phone;
            }
        }
    }
}

namespace Xamarin.Forms.Internals
{
    // The URIs the app asked the platform to open with Device.OpenUri (no browser is there to open them).
    public static class OpenedUris
    {
        public static readonly List<Uri> All = new List<Uri>();
    }

    // The Android main thread (looper) of the stand-in.
    //
    // Until a thread attaches itself (Attach, Run or RunPending), there is no main loop: Post runs the
    // action at once on the calling thread and delayed posts run on a timer thread, so code that posts
    // to the main thread still makes progress in a plain test. Once a thread is attached, posts are
    // queued and run, in order and when due, only on that thread by RunPending or Run; the attached
    // thread also gets a SynchronizationContext that posts here, so awaits on it come back to it as on
    // Android. An exception thrown by a posted action propagates out of RunPending/Run (the app
    // crashes, as on Android) unless UnhandledException is set.
    public static class MainThreadDispatcher
    {
        sealed class Item
        {
            public Action Action;
            public DateTime Due;
            public long Sequence;
        }

        static readonly object s_lock = new object();
        static readonly List<Item> s_queue = new List<Item>();
        static readonly List<Timer> s_inlineTimers = new List<Timer>();
        static long s_sequence;
        static Thread s_mainThread;

        public static readonly SynchronizationContext SynchronizationContext = new MainThreadSynchronizationContext();

        // Receives exceptions thrown by posted actions; when null they propagate out of RunPending/Run.
        public static Action<Exception> UnhandledException { get; set; }

        public static bool IsAttached => s_mainThread != null;
        public static Thread MainThread => s_mainThread;
        public static bool IsMainThread => s_mainThread == null || Thread.CurrentThread == s_mainThread;
        public static bool IsInvokeRequired => s_mainThread != null && Thread.CurrentThread != s_mainThread;

        public static int PendingCount
        {
            get
            {
                lock (s_lock)
                    return s_queue.Count;
            }
        }

        // Time until the next queued action is due (TimeSpan.Zero if one is due now), null if none is queued.
        public static TimeSpan? NextDueIn
        {
            get
            {
                lock (s_lock)
                {
                    if (s_queue.Count == 0)
                        return null;
                    TimeSpan wait = s_queue[0].Due - DateTime.UtcNow;
                    return wait < TimeSpan.Zero ? TimeSpan.Zero : wait;
                }
            }
        }

        // Makes the calling thread the main thread.
        public static void Attach()
        {
            lock (s_lock)
            {
                if (s_mainThread != null && s_mainThread != Thread.CurrentThread && s_mainThread.IsAlive)
                    throw new InvalidOperationException("Another thread is the main thread.");
                s_mainThread = Thread.CurrentThread;
            }
            SynchronizationContext.SetSynchronizationContext(SynchronizationContext);
        }

        // Goes back to running posts inline; queued actions stay queued.
        public static void Detach()
        {
            lock (s_lock)
            {
                if (s_mainThread == Thread.CurrentThread && SynchronizationContext.Current == SynchronizationContext)
                    SynchronizationContext.SetSynchronizationContext(null);
                s_mainThread = null;
                Monitor.PulseAll(s_lock);
            }
        }

        public static void Post(Action action) => Post(action, TimeSpan.Zero);

        public static void Post(Action action, TimeSpan delay)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));
            if (s_mainThread == null)
            {
                if (delay <= TimeSpan.Zero)
                {
                    action();
                    return;
                }
                Timer timer = null;
                timer = new Timer(_ =>
                {
                    lock (s_inlineTimers)
                        s_inlineTimers.Remove(timer);
                    timer.Dispose();
                    Post(action);
                });
                lock (s_inlineTimers)
                    s_inlineTimers.Add(timer);
                timer.Change(delay, Timeout.InfiniteTimeSpan);
                return;
            }
            lock (s_lock)
            {
                var item = new Item { Action = action, Due = DateTime.UtcNow + (delay < TimeSpan.Zero ? TimeSpan.Zero : delay), Sequence = s_sequence++ };
                int index = s_queue.Count;
                while (index > 0 && s_queue[index - 1].Due > item.Due)
                    index--;
                s_queue.Insert(index, item);
                Monitor.PulseAll(s_lock);
            }
        }

        // Runs, on the calling thread (attached as main thread), every action due now, including those
        // they post for now; returns how many ran. Stops after maxActions to survive a self-reposting loop.
        public static int RunPending(int maxActions = 100000)
        {
            EnsureAttached();
            int count = 0;
            while (count < maxActions)
            {
                Item item = TakeDue();
                if (item == null)
                    break;
                Execute(item);
                count++;
            }
            return count;
        }

        // Runs the loop on the calling thread until the token is cancelled.
        public static void Run(CancellationToken cancellationToken)
        {
            EnsureAttached();
            using (cancellationToken.Register(() =>
            {
                lock (s_lock)
                    Monitor.PulseAll(s_lock);
            }))
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    Item item = TakeDue();
                    if (item != null)
                    {
                        Execute(item);
                        continue;
                    }
                    WaitForWork(Timeout.InfiniteTimeSpan, cancellationToken);
                }
            }
        }

        // Blocks until an action is due, the timeout passes or the token is cancelled; true if an action is due.
        public static bool WaitForWork(TimeSpan timeout, CancellationToken cancellationToken = default)
        {
            DateTime end = timeout == Timeout.InfiniteTimeSpan ? DateTime.MaxValue : DateTime.UtcNow + timeout;
            lock (s_lock)
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    DateTime now = DateTime.UtcNow;
                    if (s_queue.Count > 0 && s_queue[0].Due <= now)
                        return true;
                    if (now >= end)
                        return false;
                    DateTime wake = end;
                    if (s_queue.Count > 0 && s_queue[0].Due < wake)
                        wake = s_queue[0].Due;
                    TimeSpan wait = wake - now;
                    if (wait > TimeSpan.FromSeconds(1))
                        wait = TimeSpan.FromSeconds(1);
                    Monitor.Wait(s_lock, wait < TimeSpan.Zero ? TimeSpan.Zero : wait);
                }
                return false;
            }
        }

        static void EnsureAttached()
        {
            if (s_mainThread != Thread.CurrentThread)
                Attach();
            else if (SynchronizationContext.Current != SynchronizationContext)
                SynchronizationContext.SetSynchronizationContext(SynchronizationContext);
        }

        static Item TakeDue()
        {
            lock (s_lock)
            {
                if (s_queue.Count == 0 || s_queue[0].Due > DateTime.UtcNow)
                    return null;
                Item item = s_queue[0];
                s_queue.RemoveAt(0);
                return item;
            }
        }

        static void Execute(Item item)
        {
            if (UnhandledException == null)
            {
                item.Action();
                return;
            }
            try
            {
                item.Action();
            }
            catch (Exception ex)
            {
                UnhandledException(ex);
            }
        }

        sealed class MainThreadSynchronizationContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => MainThreadDispatcher.Post(() => d(state));

            public override void Send(SendOrPostCallback d, object state)
            {
                if (!IsInvokeRequired)
                {
                    d(state);
                    return;
                }
                using (var done = new ManualResetEventSlim())
                {
                    Exception error = null;
                    MainThreadDispatcher.Post(() =>
                    {
                        try
                        {
                            d(state);
                        }
                        catch (Exception ex)
                        {
                            error = ex;
                        }
                        finally
                        {
                            done.Set();
                        }
                    });
                    done.Wait();
                    if (error != null)
                        throw new AggregateException(error);
                }
            }

            public override SynchronizationContext CreateCopy() => this;
        }
    }
}
