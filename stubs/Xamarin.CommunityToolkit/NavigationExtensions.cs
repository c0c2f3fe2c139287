// Stands in for Xamarin.CommunityToolkit.Extensions' NavigationExtensions (ShowPopup, ShowPopupAsync) and the toast extensions (DisplayToastAsync): popups go on screen in ShownPopups, toasts in ShownToasts.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.CommunityToolkit.UI.Views.Options;
using Xamarin.Forms;

namespace Xamarin.CommunityToolkit.Extensions
{
    public static class NavigationExtensions
    {
        // Shows the popup in a dialog above the page (its parent is the main page, as on Android).
        public static void ShowPopup(this INavigation navigation, BasePopup popup)
        {
            if (popup == null)
                throw new ArgumentNullException(nameof(popup));
            if (popup.Parent == null)
                popup.Parent = Application.Current?.MainPage;
            ShownPopups.Show(popup);
        }

        // Shows the popup and completes with the value it is dismissed with.
        public static Task<T> ShowPopupAsync<T>(this INavigation navigation, Popup<T> popup)
        {
            ShowPopup(navigation, popup);
            return popup.Result;
        }
    }

    public static class VisualElementExtensions
    {
        public static Task DisplayToastAsync(this VisualElement visualElement, string message, int durationMilliseconds = 3000)
        {
            var options = new ToastOptions
            {
                MessageOptions = new MessageOptions { Message = message },
                Duration = TimeSpan.FromMilliseconds(durationMilliseconds),
            };
            return DisplayToastAsync(visualElement, options);
        }

        // Shows the toast for its duration (kept in ShownToasts); completes when it goes away.
        public static Task DisplayToastAsync(this VisualElement visualElement, ToastOptions toastOptions)
        {
            if (toastOptions == null)
                throw new ArgumentNullException(nameof(toastOptions));
            return ShownToasts.Show(visualElement, toastOptions);
        }
    }
}

namespace Xamarin.CommunityToolkit.UI.Views.Options
{
    public class MessageOptions
    {
        public string Message { get; set; } = string.Empty;

        public Font Font { get; set; } = Font.Default;

        public Color Foreground { get; set; } = Color.Default;

        public Thickness Padding { get; set; } = new Thickness(10);
    }

    public class ToastOptions
    {
        public MessageOptions MessageOptions { get; set; } = new MessageOptions();

        public Color BackgroundColor { get; set; } = Color.Default;

        public bool IsRtl { get; set; }

        public TimeSpan Duration { get; set; } = TimeSpan.FromMilliseconds(3000);
    }
}

namespace Xamarin.CommunityToolkit.UI.Views
{
    public sealed class ShownToast
    {
        internal ShownToast(VisualElement anchor, ToastOptions options)
        {
            Anchor = anchor;
            Options = options;
            ShownAt = DateTime.Now;
        }

        public VisualElement Anchor { get; }

        public ToastOptions Options { get; }

        public string Message => Options.MessageOptions?.Message;

        public TimeSpan Duration => Options.Duration;

        public DateTime ShownAt { get; }

        // True until its duration has passed.
        public bool IsShowing { get; internal set; } = true;

        public override string ToString() => "Toast: " + Message;
    }

    // The toasts shown so far, oldest first; a toast stays on screen for its duration.
    public static class ShownToasts
    {
        static readonly object s_lock = new object();
        static readonly List<ShownToast> s_all = new List<ShownToast>();

        public static IReadOnlyList<ShownToast> All
        {
            get
            {
                lock (s_lock)
                    return s_all.ToList();
            }
        }

        public static IReadOnlyList<ShownToast> Showing
        {
            get
            {
                lock (s_lock)
                    return s_all.Where(t => t.IsShowing).ToList();
            }
        }

        public static event Action<ShownToast> Shown;

        public static void Clear()
        {
            lock (s_lock)
                s_all.Clear();
        }

        internal static async Task Show(VisualElement anchor, ToastOptions options)
        {
            var toast = new ShownToast(anchor, options);
            lock (s_lock)
                s_all.Add(toast);
            Shown?.Invoke(toast);
            await Task.Delay(options.Duration > TimeSpan.Zero ? options.Duration : TimeSpan.Zero);
            toast.IsShowing = false;
        }
    }
}
