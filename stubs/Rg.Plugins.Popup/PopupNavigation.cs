// Stands in for Rg.Plugins.Popup.Services.PopupNavigation: the stack of popup pages shown above the app (PopupStack, where a host reads them), with their Appearing and Disappearing; the pages below stay shown.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Events
{
    public class PopupNavigationEventArgs : EventArgs
    {
        public PopupNavigationEventArgs(PopupPage page, bool isAnimated)
        {
            Page = page;
            IsAnimated = isAnimated;
        }

        public PopupPage Page { get; }

        public bool IsAnimated { get; }
    }
}

namespace Rg.Plugins.Popup.Contracts
{
    using Rg.Plugins.Popup.Events;

    public interface IPopupNavigation
    {
        event EventHandler<PopupNavigationEventArgs> Pushing;
        event EventHandler<PopupNavigationEventArgs> Pushed;
        event EventHandler<PopupNavigationEventArgs> Popping;
        event EventHandler<PopupNavigationEventArgs> Popped;

        IReadOnlyList<PopupPage> PopupStack { get; }

        Task PushAsync(PopupPage page, bool animate = true);

        Task PopAsync(bool animate = true);

        Task PopAllAsync(bool animate = true);

        Task RemovePageAsync(PopupPage page, bool animate = true);
    }
}

namespace Rg.Plugins.Popup.Services
{
    using Rg.Plugins.Popup.Contracts;
    using Rg.Plugins.Popup.Events;

    public static class PopupNavigation
    {
        static readonly IPopupNavigation s_instance = new PopupNavigationImpl();

        public static IPopupNavigation Instance => s_instance;
    }

    sealed class PopupNavigationImpl : IPopupNavigation
    {
        readonly object m_Lock = new object();
        readonly List<PopupPage> m_Stack = new List<PopupPage>();

        public event EventHandler<PopupNavigationEventArgs> Pushing;
        public event EventHandler<PopupNavigationEventArgs> Pushed;
        public event EventHandler<PopupNavigationEventArgs> Popping;
        public event EventHandler<PopupNavigationEventArgs> Popped;

        public IReadOnlyList<PopupPage> PopupStack
        {
            get
            {
                lock (m_Lock)
                    return m_Stack.ToList();
            }
        }

        public Task PushAsync(PopupPage page, bool animate = true)
        {
            if (page == null)
                throw new ArgumentNullException(nameof(page));
            lock (m_Lock)
            {
                if (m_Stack.Contains(page))
                    throw new InvalidOperationException("The page has been pushed already. Pop or remove the page before to push it again");
            }
            Pushing?.Invoke(this, new PopupNavigationEventArgs(page, animate));
            lock (m_Lock)
                m_Stack.Add(page);
            // On Android the popup's parent is the main page, whose size it takes.
            page.Parent = Application.Current?.MainPage;
            Rectangle screen = Application.Current?.MainPage?.Bounds ?? default(Rectangle);
            if (screen.Width > 0 && screen.Height > 0)
                page.Layout(new Rectangle(0, 0, screen.Width, screen.Height));
            page.SendAppearing();
            Pushed?.Invoke(this, new PopupNavigationEventArgs(page, animate));
            // This stub returns an already finished task, and animate only reaches the event
            // arguments; in the library, animate plays the page's appearing animation and the task
            // ends after it.
            return Task.CompletedTask;
        }

        public Task PopAsync(bool animate = true)
        {
            PopupPage page;
            lock (m_Lock)
                page = m_Stack.LastOrDefault();
            if (page == null)
                throw new IndexOutOfRangeException("No Page in PopupStack");
            return RemovePageAsync(page, animate);
        }

        public async Task PopAllAsync(bool animate = true)
        {
            if (PopupStack.Count == 0)
                throw new IndexOutOfRangeException("No Page in PopupStack");
            foreach (PopupPage page in PopupStack.Reverse())
                await RemovePageAsync(page, animate);
        }

        public Task RemovePageAsync(PopupPage page, bool animate = true)
        {
            if (page == null)
                throw new ArgumentNullException(nameof(page));
            lock (m_Lock)
            {
                if (!m_Stack.Contains(page))
                    throw new InvalidOperationException("The page has not been pushed yet or has been removed already");
            }
            Popping?.Invoke(this, new PopupNavigationEventArgs(page, animate));
            page.SendDisappearing();
            lock (m_Lock)
                m_Stack.Remove(page);
            page.Parent = null;
            Popped?.Invoke(this, new PopupNavigationEventArgs(page, animate));
            // As with pushing, removal finishes at once in this stub, while the library awaits the
            // page's disappearing animation first when animate is true.
            return Task.CompletedTask;
        }
    }
}

namespace Rg.Plugins.Popup.Extensions
{
    using Rg.Plugins.Popup.Services;

    public static class NavigationExtension
    {
        public static Task PushPopupAsync(this INavigation sender, PopupPage page, bool animate = true) => PopupNavigation.Instance.PushAsync(page, animate);

        public static Task PopPopupAsync(this INavigation sender, bool animate = true) => PopupNavigation.Instance.PopAsync(animate);
    }
}
