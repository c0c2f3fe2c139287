// Stand-in for Xamarin.Essentials.MainThread: work runs on the host's main-thread dispatcher once the host hands it over (Dispatcher, IsMainThreadCheck); until then it runs inline on the caller's thread, which counts as the main thread.
using System;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class MainThread
    {
        /// <summary>Set by the host: queues an action on its main thread.</summary>
        public static Action<Action> Dispatcher { get; set; }

        /// <summary>Set by the host: tells whether the calling thread is its main thread.</summary>
        public static Func<bool> IsMainThreadCheck { get; set; }

        public static bool IsMainThread => IsMainThreadCheck == null || IsMainThreadCheck();

        public static void BeginInvokeOnMainThread(Action action)
        {
            // With no Dispatcher, the action runs on the calling thread even when that is not the
            // main thread. Xamarin.Essentials always posts it to the main thread.
            if (IsMainThread || Dispatcher == null)
                action();
            else
                Dispatcher(action);
        }

        public static Task InvokeOnMainThreadAsync(Action action) =>
            InvokeOnMainThreadAsync(() =>
            {
                action();
                return true;
            });

        public static Task<T> InvokeOnMainThreadAsync<T>(Func<T> func)
        {
            if (IsMainThread || Dispatcher == null)
                return Task.FromResult(func());
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Dispatcher(() =>
            {
                try
                {
                    tcs.TrySetResult(func());
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
            });
            return tcs.Task;
        }

        public static Task InvokeOnMainThreadAsync(Func<Task> funcTask) =>
            InvokeOnMainThreadAsync(async () =>
            {
                await funcTask().ConfigureAwait(false);
                return true;
            });

        public static Task<T> InvokeOnMainThreadAsync<T>(Func<Task<T>> funcTask)
        {
            if (IsMainThread || Dispatcher == null)
                return funcTask();
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Dispatcher(async () =>
            {
                try
                {
                    tcs.TrySetResult(await funcTask());
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
            });
            return tcs.Task;
        }
    }
}
