// Stands in for Xamarin.Forms.Application: Current, MainPage, Resources, Properties, the lifecycle a host raises, and the modal stack kept by the platform.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    public class ModalEventArgs : EventArgs
    {
        protected ModalEventArgs(Page modal)
        {
            Modal = modal;
        }

        public Page Modal { get; private set; }
    }

    public class ModalPushingEventArgs : ModalEventArgs
    {
        public ModalPushingEventArgs(Page modal) : base(modal)
        {
        }
    }

    public class ModalPushedEventArgs : ModalEventArgs
    {
        public ModalPushedEventArgs(Page modal) : base(modal)
        {
        }
    }

    public class ModalPoppingEventArgs : ModalEventArgs
    {
        public ModalPoppingEventArgs(Page modal) : base(modal)
        {
        }

        public bool Cancel { get; set; }
    }

    public class ModalPoppedEventArgs : ModalEventArgs
    {
        public ModalPoppedEventArgs(Page modal) : base(modal)
        {
        }
    }

    public enum OSAppTheme
    {
        Unspecified,
        Light,
        Dark,
    }

    public class AppThemeChangedEventArgs : EventArgs
    {
        public AppThemeChangedEventArgs(OSAppTheme appTheme)
        {
            RequestedTheme = appTheme;
        }

        public OSAppTheme RequestedTheme { get; }
    }

    public class Application : Element, IResourcesProvider, IElementConfiguration<Application>
    {
        static Application s_current;

        readonly Lazy<PlatformConfigurationRegistry<Application>> m_Platforms;
        readonly PlatformNavigation m_PlatformNavigation;
        Page m_MainPage;
        ResourceDictionary m_Resources;
        Dictionary<string, object> m_Properties;

        public Application()
        {
            m_Platforms = new Lazy<PlatformConfigurationRegistry<Application>>(() => new PlatformConfigurationRegistry<Application>(this));
            m_PlatformNavigation = new PlatformNavigation(this);
            NavigationProxy = new NavigationProxy { Inner = m_PlatformNavigation };
            s_current = this;
        }

        public static Application Current
        {
            get { return s_current; }
            set { s_current = value; }
        }

        public Page MainPage
        {
            get { return m_MainPage; }
            set
            {
                if (value == null)
                    throw new ArgumentNullException(nameof(value));
                if (m_MainPage == value)
                    return;
                OnPropertyChanging();
                Page previous = m_MainPage;
                bool shown = previous != null && previous.HasAppeared && m_PlatformNavigation.Modals.Count == 0;
                if (previous != null)
                {
                    if (shown)
                        previous.SendDisappearing();
                    RemoveLogicalChild(previous);
                }
                m_MainPage = value;
                AddLogicalChild(value);
                if (ScreenBounds.Width > 0 && ScreenBounds.Height > 0)
                    value.Layout(ScreenBounds);
                if (shown)
                    value.SendAppearing();
                OnPropertyChanged();
            }
        }

        protected override void OnParentSet()
        {
            throw new InvalidOperationException("Setting a Parent on Application is invalid.");
        }

        // Where the platform shows the pages; a host sets it (see Internals.Screen) and the pages are laid out in it.
        internal Rectangle ScreenBounds { get; set; }

        internal NavigationProxy NavigationProxy { get; }

        internal IReadOnlyList<Page> ModalStack => m_PlatformNavigation.Modals;

        public IDictionary<string, object> Properties => m_Properties ?? (m_Properties = new Dictionary<string, object>());

        public ResourceDictionary Resources
        {
            get { return m_Resources ?? (m_Resources = new ResourceDictionary()); }
            set
            {
                if (m_Resources == value)
                    return;
                OnPropertyChanging();
                m_Resources = value;
                OnPropertyChanged();
            }
        }

        public bool IsResourcesCreated => m_Resources != null;

        /// <summary>
        /// When UserAppTheme is Unspecified, Xamarin.Forms asks the platform for the system theme;
        /// this stub always answers Light then.
        /// </summary>
        public OSAppTheme RequestedTheme => UserAppTheme != OSAppTheme.Unspecified ? UserAppTheme : OSAppTheme.Light;

        /// <summary>
        /// Setting this raises no RequestedThemeChanged here, unlike Xamarin.Forms, which raises it
        /// when the user theme is set.
        /// </summary>
        public OSAppTheme UserAppTheme { get; set; }

        public event EventHandler<AppThemeChangedEventArgs> RequestedThemeChanged;
        public event EventHandler<ModalPoppedEventArgs> ModalPopped;
        public event EventHandler<ModalPoppingEventArgs> ModalPopping;
        public event EventHandler<ModalPushedEventArgs> ModalPushed;
        public event EventHandler<ModalPushingEventArgs> ModalPushing;
        public event EventHandler<Page> PageAppearing;
        public event EventHandler<Page> PageDisappearing;

        internal event EventHandler PopCanceled;

        public IPlatformElementConfiguration<T, Application> On<T>() where T : IConfigPlatform => m_Platforms.Value.On<T>();

        /// <summary>
        /// Completes at once without storing anything, unlike Xamarin.Forms, which saves Properties
        /// so they are back at the next launch; Properties here always start empty.
        /// </summary>
        public Task SavePropertiesAsync() => Task.CompletedTask;

        /// <summary>
        /// Empty in this stub; in Xamarin.Forms on Android, Quit closes the activity.
        /// </summary>
        public void Quit()
        {
        }

        protected virtual void OnStart()
        {
        }

        protected virtual void OnSleep()
        {
        }

        protected virtual void OnResume()
        {
        }

        protected virtual void OnAppLinkRequestReceived(Uri uri)
        {
        }

        // Raised by the platform (the Android activity) as the app starts, goes to the background and comes back.
        public void SendStart() => OnStart();
        public void SendResume()
        {
            s_current = this;
            OnResume();
        }

        public void SendSleep() => OnSleep();

        public Task SendSleepAsync()
        {
            OnSleep();
            return Task.CompletedTask;
        }

        public void SendOnAppLinkRequestReceived(Uri uri) => OnAppLinkRequestReceived(uri);

        public void SendRequestedThemeChanged(OSAppTheme theme) => RequestedThemeChanged?.Invoke(this, new AppThemeChangedEventArgs(theme));

        internal void OnPageAppearing(Page page) => PageAppearing?.Invoke(this, page);
        internal void OnPageDisappearing(Page page) => PageDisappearing?.Invoke(this, page);

        internal void RaiseModalPushing(Page modal) => ModalPushing?.Invoke(this, new ModalPushingEventArgs(modal));
        internal void RaiseModalPushed(Page modal) => ModalPushed?.Invoke(this, new ModalPushedEventArgs(modal));

        internal bool RaiseModalPopping(Page modal)
        {
            var args = new ModalPoppingEventArgs(modal);
            ModalPopping?.Invoke(this, args);
            if (args.Cancel)
            {
                PopCanceled?.Invoke(this, EventArgs.Empty);
                return false;
            }
            return true;
        }

        internal void RaiseModalPopped(Page modal) => ModalPopped?.Invoke(this, new ModalPoppedEventArgs(modal));

        // The page on top: the last modal page, else the main page.
        internal Page TopPage => m_PlatformNavigation.Modals.LastOrDefault() ?? m_MainPage;

        // The navigation the Android platform gives the application: the modal stack (a page pushed without a NavigationPage fails, as on Android).
        sealed class PlatformNavigation : INavigation
        {
            readonly Application m_Application;
            readonly List<Page> m_Modals = new List<Page>();

            public PlatformNavigation(Application application)
            {
                m_Application = application;
            }

            public IReadOnlyList<Page> Modals => m_Modals;

            public IReadOnlyList<Page> ModalStack => m_Modals.ToList();

            public IReadOnlyList<Page> NavigationStack => new List<Page>();

            public void InsertPageBefore(Page page, Page before) => throw new InvalidOperationException("InsertPageBefore is not supported globally on Android, please use a NavigationPage.");
            public Task<Page> PopAsync() => PopAsync(true);
            public Task<Page> PopAsync(bool animated) => throw new InvalidOperationException("PopAsync is not supported globally on Android, please use a NavigationPage.");
            public Task PopToRootAsync() => PopToRootAsync(true);
            public Task PopToRootAsync(bool animated) => throw new InvalidOperationException("PopToRootAsync is not supported globally on Android, please use a NavigationPage.");
            public Task PushAsync(Page page) => PushAsync(page, true);
            public Task PushAsync(Page page, bool animated) => throw new InvalidOperationException("PushAsync is not supported globally on Android, please use a NavigationPage.");
            public void RemovePage(Page page) => throw new InvalidOperationException("RemovePage is not supported globally on Android, please use a NavigationPage.");

            public Task PushModalAsync(Page page) => PushModalAsync(page, true);

            public Task PushModalAsync(Page modal, bool animated)
            {
                Page below = m_Application.TopPage;
                bool shown = below != null && below.HasAppeared;
                m_Application.RaiseModalPushing(modal);
                modal.Parent = m_Application;
                m_Modals.Add(modal);
                if (m_Application.ScreenBounds.Width > 0 && m_Application.ScreenBounds.Height > 0)
                    modal.Layout(m_Application.ScreenBounds);
                if (shown)
                {
                    below.SendDisappearing();
                    modal.SendAppearing();
                }
                m_Application.RaiseModalPushed(modal);
                return Task.CompletedTask;
            }

            public Task<Page> PopModalAsync() => PopModalAsync(true);

            public Task<Page> PopModalAsync(bool animated)
            {
                if (m_Modals.Count == 0)
                    throw new InvalidOperationException("PopModalAsync failed because modal stack is currently empty.");
                Page modal = m_Modals[m_Modals.Count - 1];
                if (!m_Application.RaiseModalPopping(modal))
                    return Task.FromResult<Page>(null);
                bool shown = modal.HasAppeared;
                m_Modals.RemoveAt(m_Modals.Count - 1);
                if (shown)
                    modal.SendDisappearing();
                modal.Parent = null;
                if (shown)
                    m_Application.TopPage?.SendAppearing();
                m_Application.RaiseModalPopped(modal);
                return Task.FromResult(modal);
            }
        }
    }
}

namespace Xamarin.Forms.Internals
{
    // What a host (the platform stand-in) uses to show the app: the page on screen, the back key, the screen size.
    public static class Screen
    {
        // The page the user sees: the top modal page, or the main page, down through the current page of navigation and tabbed pages.
        public static Page CurrentPage
        {
            get
            {
                Page page = Application.Current?.TopPage;
                while (page is IPageContainer<Page> container && container.CurrentPage != null)
                    page = container.CurrentPage;
                return page;
            }
        }

        // The top page before descending into containers (the last modal page, or the main page).
        public static Page TopPage => Application.Current?.TopPage;

        public static IReadOnlyList<Page> ModalStack => Application.Current?.ModalStack ?? new List<Page>();

        // Android's back key as FormsAppCompatActivity delivers it; false when the app did not handle it (the activity would close).
        public static bool SendBackButtonPressed()
        {
            Application application = Application.Current;
            if (application == null)
                return false;
            IReadOnlyList<Page> modals = application.ModalStack;
            if (modals.Count > 0)
            {
                Page top = modals[modals.Count - 1];
                if (top.SendBackButtonPressed())
                    return true;
                application.NavigationProxy.PopModalAsync();
                return true;
            }
            return application.MainPage?.SendBackButtonPressed() ?? false;
        }

        // Shows the main page (and the modal pages) in a screen of that size: lays them out and raises Appearing on the top page.
        public static void Show(double width, double height)
        {
            Application application = Application.Current;
            if (application == null)
                return;
            SetSize(width, height);
            application.TopPage?.SendAppearing();
        }

        // Lays the pages out again in a screen of that size (rotation, first layout).
        public static void SetSize(double width, double height)
        {
            Application application = Application.Current;
            if (application == null)
                return;
            application.ScreenBounds = new Rectangle(0, 0, width, height);
            application.MainPage?.Layout(application.ScreenBounds);
            foreach (Page modal in application.ModalStack)
                modal.Layout(application.ScreenBounds);
        }

        // The app goes to the background (the page on screen disappears) or comes back.
        public static void Hide() => Application.Current?.TopPage?.SendDisappearing();
    }
}
