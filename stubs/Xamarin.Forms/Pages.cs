// Stands in for Xamarin.Forms' pages and navigation: Page (appearing, back button, dialogs), ContentPage, NavigationPage with its stack, TabbedPage, and the modal stack.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    public interface INavigation
    {
        IReadOnlyList<Page> ModalStack { get; }
        IReadOnlyList<Page> NavigationStack { get; }
        void InsertPageBefore(Page page, Page before);
        Task<Page> PopAsync();
        Task<Page> PopAsync(bool animated);
        Task<Page> PopModalAsync();
        Task<Page> PopModalAsync(bool animated);
        Task PopToRootAsync();
        Task PopToRootAsync(bool animated);
        Task PushAsync(Page page);
        Task PushAsync(Page page, bool animated);
        Task PushModalAsync(Page page);
        Task PushModalAsync(Page page, bool animated);
        void RemovePage(Page page);
    }

    public interface IPageContainer<out T> where T : Page
    {
        T CurrentPage { get; }
    }

    public class NavigationEventArgs : EventArgs
    {
        public NavigationEventArgs(Page page)
        {
            Page = page ?? throw new ArgumentNullException(nameof(page));
        }

        public Page Page { get; private set; }
    }

    // The Navigation of an element: hands each request to the navigation of its container (a NavigationPage,
    // the application); an element outside any container keeps the requests until it gets one, as in Xamarin.Forms.
    public class NavigationProxy : INavigation
    {
        INavigation m_Inner;
        readonly List<Page> m_PushStack = new List<Page>();
        readonly List<Page> m_ModalStack = new List<Page>();

        public INavigation Inner
        {
            get { return m_Inner; }
            set
            {
                if (m_Inner == value)
                    return;
                m_Inner = value;
                if (m_Inner == null)
                    return;
                foreach (Page page in m_PushStack)
                    m_Inner.PushAsync(page);
                foreach (Page page in m_ModalStack)
                    m_Inner.PushModalAsync(page);
                m_PushStack.Clear();
                m_ModalStack.Clear();
            }
        }

        public IReadOnlyList<Page> ModalStack => GetModalStack();
        public IReadOnlyList<Page> NavigationStack => GetNavigationStack();

        public void InsertPageBefore(Page page, Page before) => OnInsertPageBefore(page, before);
        public Task<Page> PopAsync() => OnPopAsync(true);
        public Task<Page> PopAsync(bool animated) => OnPopAsync(animated);
        public Task<Page> PopModalAsync() => OnPopModal(true);
        public Task<Page> PopModalAsync(bool animated) => OnPopModal(animated);
        public Task PopToRootAsync() => OnPopToRootAsync(true);
        public Task PopToRootAsync(bool animated) => OnPopToRootAsync(animated);
        public Task PushAsync(Page root) => PushAsync(root, true);

        public Task PushAsync(Page root, bool animated)
        {
            if (root.RealParent != null)
                throw new InvalidOperationException("Page must not already have a parent.");
            return OnPushAsync(root, animated);
        }

        public Task PushModalAsync(Page modal) => PushModalAsync(modal, true);

        public Task PushModalAsync(Page modal, bool animated)
        {
            if (modal.RealParent != null && !(modal.RealParent is Application))
                throw new InvalidOperationException("Page must not already have a parent.");
            return OnPushModal(modal, animated);
        }

        public void RemovePage(Page page) => OnRemovePage(page);

        protected virtual IReadOnlyList<Page> GetModalStack() => m_Inner?.ModalStack ?? m_ModalStack;
        protected virtual IReadOnlyList<Page> GetNavigationStack() => m_Inner?.NavigationStack ?? m_PushStack;

        protected virtual void OnInsertPageBefore(Page page, Page before)
        {
            if (m_Inner == null)
            {
                int index = m_PushStack.IndexOf(before);
                if (index == -1)
                    throw new ArgumentException("before must be in the pushed stack of the current context");
                m_PushStack.Insert(index, page);
            }
            else
                m_Inner.InsertPageBefore(page, before);
        }

        protected virtual Task<Page> OnPopAsync(bool animated)
        {
            if (m_Inner != null)
                return m_Inner.PopAsync(animated);
            Page page = m_PushStack.LastOrDefault();
            if (page != null)
                m_PushStack.RemoveAt(m_PushStack.Count - 1);
            return Task.FromResult(page);
        }

        protected virtual Task<Page> OnPopModal(bool animated)
        {
            if (m_Inner != null)
                return m_Inner.PopModalAsync(animated);
            Page page = m_ModalStack.LastOrDefault();
            if (page != null)
                m_ModalStack.RemoveAt(m_ModalStack.Count - 1);
            return Task.FromResult(page);
        }

        protected virtual Task OnPopToRootAsync(bool animated)
        {
            if (m_Inner != null)
                return m_Inner.PopToRootAsync(animated);
            if (m_PushStack.Count > 1)
                m_PushStack.RemoveRange(1, m_PushStack.Count - 1);
            return Task.CompletedTask;
        }

        protected virtual Task OnPushAsync(Page page, bool animated)
        {
            if (m_Inner != null)
                return m_Inner.PushAsync(page, animated);
            m_PushStack.Add(page);
            return Task.CompletedTask;
        }

        protected virtual Task OnPushModal(Page modal, bool animated)
        {
            if (m_Inner != null)
                return m_Inner.PushModalAsync(modal, animated);
            m_ModalStack.Add(modal);
            return Task.CompletedTask;
        }

        protected virtual void OnRemovePage(Page page)
        {
            if (m_Inner != null)
                m_Inner.RemovePage(page);
            else
                m_PushStack.Remove(page);
        }
    }

    public class Page : VisualElement, IElementConfiguration<Page>
    {
        public const string BusySetSignalName = "Xamarin.BusySet";
        public const string AlertSignalName = "Xamarin.SendAlert";
        public const string PromptSignalName = "Xamarin.SendPrompt";
        public const string ActionSheetSignalName = "Xamarin.ShowActionSheet";

        public static readonly BindableProperty BackgroundImageSourceProperty = BindableProperty.Create(nameof(BackgroundImageSource), typeof(ImageSource), typeof(Page), default(ImageSource));
        /// <summary>
        /// This property has no change callback here, so setting IsBusy while the page is shown
        /// sends no BusySetSignalName message. Xamarin.Forms sends one on each change while the
        /// page has appeared. In this stub only SendAppearing and SendDisappearing send it.
        /// </summary>
        public static readonly BindableProperty IsBusyProperty = BindableProperty.Create(nameof(IsBusy), typeof(bool), typeof(Page), false);
        public static readonly BindableProperty PaddingProperty = BindableProperty.Create(nameof(Padding), typeof(Thickness), typeof(Page), default(Thickness),
            propertyChanged: (bindable, old, newValue) => ((Page)bindable).InvalidateLayoutUpwards());
        public static readonly BindableProperty TitleProperty = BindableProperty.Create(nameof(Title), typeof(string), typeof(Page), null);
        public static readonly BindableProperty IconImageSourceProperty = BindableProperty.Create(nameof(IconImageSource), typeof(ImageSource), typeof(Page), default(ImageSource));

        readonly ObservableCollection<ToolbarItem> m_ToolbarItems = new ObservableCollection<ToolbarItem>();
        readonly Lazy<PlatformConfigurationRegistry<Page>> m_Platforms;
        bool m_HasAppeared;

        public Page()
        {
            m_ToolbarItems.CollectionChanged += (s, e) =>
            {
                if (e.NewItems != null)
                    foreach (ToolbarItem item in e.NewItems)
                    {
                        item.Parent = this;
                        SetInheritedBindingContext(item, BindingContext);
                    }
                if (e.OldItems != null)
                    foreach (ToolbarItem item in e.OldItems)
                        item.Parent = null;
            };
            m_Platforms = new Lazy<PlatformConfigurationRegistry<Page>>(() => new PlatformConfigurationRegistry<Page>(this));
        }

        public ImageSource BackgroundImageSource
        {
            get { return (ImageSource)GetValue(BackgroundImageSourceProperty); }
            set { SetValue(BackgroundImageSourceProperty, value); }
        }

        public ImageSource IconImageSource
        {
            get { return (ImageSource)GetValue(IconImageSourceProperty); }
            set { SetValue(IconImageSourceProperty, value); }
        }

        [Obsolete("Icon is obsolete as of 4.0.0. Please use IconImageSource instead.")]
        public FileImageSource Icon
        {
            get { return IconImageSource as FileImageSource; }
            set { IconImageSource = value; }
        }

        public bool IsBusy
        {
            get { return (bool)GetValue(IsBusyProperty); }
            set { SetValue(IsBusyProperty, value); }
        }

        [TypeConverter(typeof(ThicknessTypeConverter))]
        public Thickness Padding
        {
            get { return (Thickness)GetValue(PaddingProperty); }
            set { SetValue(PaddingProperty, value); }
        }

        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        public IList<ToolbarItem> ToolbarItems => m_ToolbarItems;

        // True between SendAppearing and SendDisappearing: the page is on screen.
        public bool HasAppeared => m_HasAppeared;

        public event EventHandler LayoutChanged;
        public event EventHandler Appearing;
        public event EventHandler Disappearing;

        public IPlatformElementConfiguration<T, Page> On<T>() where T : IConfigPlatform => m_Platforms.Value.On<T>();

        public Task<string> DisplayActionSheet(string title, string cancel, string destruction, params string[] buttons)
        {
            return Dialogs.ShowActionSheet(this, title, cancel, destruction, buttons);
        }

        public Task DisplayAlert(string title, string message, string cancel)
        {
            return DisplayAlert(title, message, null, cancel);
        }

        public Task<bool> DisplayAlert(string title, string message, string accept, string cancel)
        {
            if (string.IsNullOrEmpty(cancel))
                throw new ArgumentNullException(nameof(cancel));
            return Dialogs.ShowAlert(this, title, message, accept, cancel);
        }

        public Task<string> DisplayPromptAsync(string title, string message, string accept = "OK", string cancel = "Cancel", string placeholder = null,
            int maxLength = -1, Keyboard keyboard = default(Keyboard), string initialValue = "")
        {
            return Dialogs.ShowPrompt(this, title, message, accept, cancel, placeholder, maxLength, keyboard ?? Keyboard.Default, initialValue);
        }

        public void ForceLayout()
        {
            if (HasBeenLaidOut)
                Layout(Bounds);
        }

        public bool SendBackButtonPressed() => OnBackButtonPressed();

        [EditorBrowsable(EditorBrowsableState.Never)]
        public void SendAppearing()
        {
            if (m_HasAppeared)
                return;
            m_HasAppeared = true;
            // The busy message goes out at once, even before any platform is attached.
            // Xamarin.Forms holds it back until the page is platform-enabled.
            if (IsBusy)
                MessagingCenter.Send(this, BusySetSignalName, true);
            OnAppearing();
            Appearing?.Invoke(this, EventArgs.Empty);
            (this as IPageContainer<Page>)?.CurrentPage?.SendAppearing();
            FindApplication()?.OnPageAppearing(this);
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public void SendDisappearing()
        {
            if (!m_HasAppeared)
                return;
            m_HasAppeared = false;
            if (IsBusy)
                MessagingCenter.Send(this, BusySetSignalName, false);
            (this as IPageContainer<Page>)?.CurrentPage?.SendDisappearing();
            OnDisappearing();
            Disappearing?.Invoke(this, EventArgs.Empty);
            FindApplication()?.OnPageDisappearing(this);
        }

        protected virtual void OnAppearing()
        {
        }

        protected virtual void OnDisappearing()
        {
        }

        // Android's back key: a page that does not handle it lets its container pop (or the modal stack pop).
        protected virtual bool OnBackButtonPressed()
        {
            var application = RealParent as Application;
            if (application == null || this == application.MainPage)
                return false;
            bool canceled = false;
            EventHandler handler = (sender, args) => canceled = true;
            application.PopCanceled += handler;
            Navigation.PopModalAsync().ContinueWith(t => { throw t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
            application.PopCanceled -= handler;
            return !canceled;
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            foreach (ToolbarItem item in m_ToolbarItems)
                SetInheritedBindingContext(item, BindingContext);
        }

        protected virtual void LayoutChildren(double x, double y, double width, double height)
        {
            // Every visual child is fitted into the padded bounds. Xamarin.Forms uses the
            // ContainerArea a renderer sets, when one is set, and gives pages that ignore it the
            // full area.
            foreach (Element child in LogicalChildrenInternal)
                if (child is VisualElement visual)
                    Xamarin.Forms.Layout.LayoutChildIntoBoundingRegion(visual, new Rectangle(x, y, width, height));
        }

        internal override void LayoutChildrenCore(Rectangle bounds)
        {
            Thickness padding = Padding;
            LayoutChildren(padding.Left, padding.Top, Math.Max(0, bounds.Width - padding.HorizontalThickness), Math.Max(0, bounds.Height - padding.VerticalThickness));
            // LayoutChanged is raised after every layout pass, even when no child moved.
            // Xamarin.Forms raises it only when some child's bounds differ from those before the
            // pass.
            LayoutChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The body is empty in this stub, so a child's measure change does not re-lay out the page
        /// through this method. In Xamarin.Forms it invalidates the page's measure or updates its
        /// children's layout.
        /// </summary>
        protected virtual void OnChildMeasureInvalidated(object sender, EventArgs e)
        {
        }

        protected void UpdateChildrenLayout()
        {
            if (HasBeenLaidOut)
                LayoutChildrenCore(Bounds);
        }

        internal Application FindApplication()
        {
            for (Element element = this; element != null; element = element.RealParent)
                if (element is Application application)
                    return application;
            return null;
        }
    }

    [ContentProperty("Content")]
    public class ContentPage : TemplatedPage
    {
        public static readonly BindableProperty ContentProperty = BindableProperty.Create(nameof(Content), typeof(View), typeof(ContentPage), null,
            propertyChanged: (bindable, oldValue, newValue) => ((ContentPage)bindable).OnContentChanged((View)oldValue, (View)newValue));

        public View Content
        {
            get { return (View)GetValue(ContentProperty); }
            set { SetValue(ContentProperty, value); }
        }

        void OnContentChanged(View oldValue, View newValue)
        {
            if (oldValue != null)
                RemoveLogicalChild(oldValue);
            if (newValue != null)
                AddLogicalChild(newValue);
            InvalidateLayoutUpwards();
        }
    }

    public class TemplatedPage : Page
    {
        public static readonly BindableProperty ControlTemplateProperty = BindableProperty.Create(nameof(ControlTemplate), typeof(ControlTemplate), typeof(TemplatedPage), null);

        public ControlTemplate ControlTemplate
        {
            get { return (ControlTemplate)GetValue(ControlTemplateProperty); }
            set { SetValue(ControlTemplateProperty, value); }
        }
    }

    public class NavigationPage : Page, IPageContainer<Page>, IElementConfiguration<NavigationPage>
    {
        public static readonly BindableProperty BackButtonTitleProperty = BindableProperty.CreateAttached("BackButtonTitle", typeof(string), typeof(Page), null);
        public static readonly BindableProperty HasNavigationBarProperty = BindableProperty.CreateAttached("HasNavigationBar", typeof(bool), typeof(Page), true);
        public static readonly BindableProperty HasBackButtonProperty = BindableProperty.CreateAttached("HasBackButton", typeof(bool), typeof(NavigationPage), true);
        public static readonly BindableProperty TitleIconImageSourceProperty = BindableProperty.CreateAttached("TitleIconImageSource", typeof(ImageSource), typeof(NavigationPage), default(ImageSource));
        public static readonly BindableProperty TitleViewProperty = BindableProperty.CreateAttached("TitleView", typeof(View), typeof(NavigationPage), null);
        public static readonly BindableProperty IconColorProperty = BindableProperty.CreateAttached("IconColor", typeof(Color), typeof(NavigationPage), Color.Default);
        public static readonly BindableProperty BarBackgroundColorProperty = BindableProperty.Create(nameof(BarBackgroundColor), typeof(Color), typeof(NavigationPage), Color.Default);
        public static readonly BindableProperty BarTextColorProperty = BindableProperty.Create(nameof(BarTextColor), typeof(Color), typeof(NavigationPage), Color.Default);
        static readonly BindablePropertyKey CurrentPagePropertyKey = BindableProperty.CreateReadOnly(nameof(CurrentPage), typeof(Page), typeof(NavigationPage), null);
        public static readonly BindableProperty CurrentPageProperty = CurrentPagePropertyKey.BindableProperty;
        static readonly BindablePropertyKey RootPagePropertyKey = BindableProperty.CreateReadOnly(nameof(RootPage), typeof(Page), typeof(NavigationPage), null);
        public static readonly BindableProperty RootPageProperty = RootPagePropertyKey.BindableProperty;

        // The height the Android action bar takes above the current page.
        const double NavigationBarHeight = 56;

        readonly Lazy<PlatformConfigurationRegistry<NavigationPage>> m_Platforms;

        public NavigationPage()
        {
            m_Platforms = new Lazy<PlatformConfigurationRegistry<NavigationPage>>(() => new PlatformConfigurationRegistry<NavigationPage>(this));
            NavigationProxy = new NavigationImpl(this);
        }

        public NavigationPage(Page root) : this()
        {
            PushPage(root);
        }

        public Color BarBackgroundColor
        {
            get { return (Color)GetValue(BarBackgroundColorProperty); }
            set { SetValue(BarBackgroundColorProperty, value); }
        }

        public Color BarTextColor
        {
            get { return (Color)GetValue(BarTextColorProperty); }
            set { SetValue(BarTextColorProperty, value); }
        }

        public Page CurrentPage
        {
            get { return (Page)GetValue(CurrentPageProperty); }
            private set { SetValue(CurrentPagePropertyKey, value); }
        }

        public Page RootPage
        {
            get { return (Page)GetValue(RootPageProperty); }
            private set { SetValue(RootPagePropertyKey, value); }
        }

        internal IReadOnlyList<Page> Pages => LogicalChildrenInternal.OfType<Page>().ToList();

        public event EventHandler<NavigationEventArgs> Popped;
        public event EventHandler<NavigationEventArgs> PoppedToRoot;
        public event EventHandler<NavigationEventArgs> Pushed;

        public static string GetBackButtonTitle(BindableObject page) => (string)page.GetValue(BackButtonTitleProperty);
        public static bool GetHasBackButton(Page page) => (bool)page.GetValue(HasBackButtonProperty);
        public static bool GetHasNavigationBar(BindableObject page) => (bool)page.GetValue(HasNavigationBarProperty);
        public static ImageSource GetTitleIconImageSource(BindableObject bindable) => (ImageSource)bindable.GetValue(TitleIconImageSourceProperty);
        public static View GetTitleView(BindableObject bindable) => (View)bindable.GetValue(TitleViewProperty);
        public static Color GetIconColor(BindableObject bindable) => (Color)bindable.GetValue(IconColorProperty);
        public static void SetBackButtonTitle(BindableObject page, string value) => page.SetValue(BackButtonTitleProperty, value);
        public static void SetHasBackButton(Page page, bool value) => page.SetValue(HasBackButtonProperty, value);
        public static void SetHasNavigationBar(BindableObject page, bool value) => page.SetValue(HasNavigationBarProperty, value);
        public static void SetTitleIconImageSource(BindableObject bindable, ImageSource value) => bindable.SetValue(TitleIconImageSourceProperty, value);
        public static void SetTitleView(BindableObject bindable, View value) => bindable.SetValue(TitleViewProperty, value);
        public static void SetIconColor(BindableObject bindable, Color value) => bindable.SetValue(IconColorProperty, value);

        public new IPlatformElementConfiguration<T, NavigationPage> On<T>() where T : IConfigPlatform => m_Platforms.Value.On<T>();

        public Task<Page> PopAsync() => PopAsync(true);

        /// <summary>
        /// The pop happens synchronously and ignores the animated flag; the returned task is
        /// already complete. Xamarin.Forms asks the platform renderer to perform the pop and waits
        /// for it.
        /// </summary>
        public async Task<Page> PopAsync(bool animated)
        {
            await Task.CompletedTask;
            return PopPage();
        }

        public Task PopToRootAsync() => PopToRootAsync(true);

        public Task PopToRootAsync(bool animated)
        {
            List<Page> pages = Pages.ToList();
            if (pages.Count <= 1)
                return Task.CompletedTask;
            Page top = CurrentPage;
            bool shown = HasAppeared;
            if (shown)
                top.SendDisappearing();
            for (int i = pages.Count - 1; i > 0; i--)
                RemoveLogicalChild(pages[i]);
            CurrentPage = RootPage;
            LayoutCurrentPage();
            if (shown)
                CurrentPage.SendAppearing();
            PoppedToRoot?.Invoke(this, new PoppedToRootEventArgs(RootPage, pages.Skip(1).ToList()));
            return Task.CompletedTask;
        }

        public Task PushAsync(Page page) => PushAsync(page, true);

        /// <summary>
        /// The animated flag is ignored here, as it is in PopAsync and PopToRootAsync. The page is
        /// pushed, laid out and made to appear before the returned task, which is already complete.
        /// </summary>
        public Task PushAsync(Page page, bool animated)
        {
            if (Pages.Contains(page))
                throw new InvalidOperationException("Page must not already have a parent.");
            PushPage(page);
            return Task.CompletedTask;
        }

        protected override bool OnBackButtonPressed()
        {
            if (CurrentPage.SendBackButtonPressed())
                return true;
            if (Pages.Count > 1)
            {
                PopPage();
                return true;
            }
            return base.OnBackButtonPressed();
        }

        protected override void LayoutChildren(double x, double y, double width, double height)
        {
            Page current = CurrentPage;
            if (current == null)
                return;
            // Xamarin.Forms leaves placing the page under its bar to the renderer; this stub
            // reserves the bar itself. For example, in bounds 360 by 640 with no padding, a page
            // with a navigation bar is laid at y 56 with height 584. A page with HasNavigationBar
            // false fills y 0 to 640. The height is clamped at 0 when the bounds are shorter than
            // 56.
            double bar = GetHasNavigationBar(current) ? NavigationBarHeight : 0;
            current.Layout(new Rectangle(x, y + bar, width, Math.Max(0, height - bar)));
        }

        void LayoutCurrentPage()
        {
            if (HasBeenLaidOut)
                LayoutChildrenCore(Bounds);
        }

        void PushPage(Page page)
        {
            Page previous = CurrentPage;
            bool shown = HasAppeared;
            AddLogicalChild(page);
            if (Pages.Count == 1)
                RootPage = page;
            CurrentPage = page;
            LayoutCurrentPage();
            if (shown)
            {
                previous?.SendDisappearing();
                page.SendAppearing();
            }
            Pushed?.Invoke(this, new NavigationEventArgs(page));
        }

        Page PopPage()
        {
            List<Page> pages = Pages.ToList();
            if (pages.Count <= 1)
                return null;
            Page page = pages[pages.Count - 1];
            bool shown = HasAppeared;
            if (shown)
                page.SendDisappearing();
            RemoveLogicalChild(page);
            CurrentPage = pages[pages.Count - 2];
            LayoutCurrentPage();
            if (shown)
                CurrentPage.SendAppearing();
            Popped?.Invoke(this, new NavigationEventArgs(page));
            return page;
        }

        void InsertPageBefore(Page page, Page before)
        {
            if (page == null)
                throw new ArgumentNullException(nameof(page));
            if (before == null)
                throw new ArgumentNullException(nameof(before));
            List<Page> pages = Pages.ToList();
            if (!pages.Contains(before))
                throw new ArgumentException("before must be a child of the NavigationPage", nameof(before));
            if (pages.Contains(page))
                throw new ArgumentException("Cannot insert page which is already in the navigation stack");
            int index = LogicalChildrenInternal.IndexOf(before);
            InsertLogicalChild(index, page);
            if (index == 0)
                RootPage = page;
        }

        void RemovePage(Page page)
        {
            if (page == null)
                throw new ArgumentNullException(nameof(page));
            List<Page> pages = Pages.ToList();
            if (page == CurrentPage && pages.Count <= 1)
                throw new InvalidOperationException("Cannot remove root page when it is also the currently displayed page.");
            // Xamarin.Forms logs a warning that recommends PopAsync before popping the current
            // page. This stub pops without logging.
            if (page == CurrentPage)
            {
                PopPage();
                return;
            }
            if (!pages.Contains(page))
                throw new ArgumentException("Page to remove must be contained on this Navigation Page");
            RemoveLogicalChild(page);
            if (RootPage == page)
                RootPage = Pages.First();
        }

        sealed class NavigationImpl : NavigationProxy
        {
            readonly NavigationPage m_Owner;

            public NavigationImpl(NavigationPage owner)
            {
                m_Owner = owner;
            }

            protected override IReadOnlyList<Page> GetNavigationStack() => m_Owner.Pages;
            protected override void OnInsertPageBefore(Page page, Page before) => m_Owner.InsertPageBefore(page, before);
            protected override Task<Page> OnPopAsync(bool animated) => m_Owner.PopAsync(animated);
            protected override Task OnPopToRootAsync(bool animated) => m_Owner.PopToRootAsync(animated);
            protected override Task OnPushAsync(Page root, bool animated) => m_Owner.PushAsync(root, animated);
            protected override void OnRemovePage(Page page) => m_Owner.RemovePage(page);
        }
    }

    public class PoppedToRootEventArgs : NavigationEventArgs
    {
        public PoppedToRootEventArgs(Page page, IEnumerable<Page> poppedPages) : base(page)
        {
            PoppedPages = poppedPages ?? throw new ArgumentNullException(nameof(poppedPages));
        }

        public IEnumerable<Page> PoppedPages { get; private set; }
    }

    [ContentProperty("Children")]
    public abstract class MultiPage<T> : Page, IPageContainer<T> where T : Page
    {
        /// <summary>
        /// ItemsSource and ItemTemplate are plain bindable values here. Setting them builds no
        /// pages and does not keep SelectedItem in step with CurrentPage. Xamarin.Forms fills
        /// Children from ItemsSource through ItemTemplate or CreateDefault.
        /// </summary>
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(System.Collections.IEnumerable), typeof(MultiPage<>), null);
        public static readonly BindableProperty ItemTemplateProperty = BindableProperty.Create(nameof(ItemTemplate), typeof(DataTemplate), typeof(MultiPage<>), null);
        public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(MultiPage<>), null, BindingMode.TwoWay);

        readonly ElementCollection<T> m_Children;
        T m_Current;

        protected MultiPage()
        {
            m_Children = new ElementCollection<T>(this);
            m_Children.CollectionChanged += OnChildrenChanged;
        }

        public IList<T> Children => m_Children;

        public T CurrentPage
        {
            get { return m_Current; }
            set
            {
                if (m_Current == value)
                    return;
                T previous = m_Current;
                OnPropertyChanging();
                m_Current = value;
                OnPropertyChanged();
                OnCurrentPageChanged();
                if (HasAppeared)
                {
                    previous?.SendDisappearing();
                    value?.SendAppearing();
                }
                if (HasBeenLaidOut)
                    LayoutChildrenCore(Bounds);
            }
        }

        public System.Collections.IEnumerable ItemsSource
        {
            get { return (System.Collections.IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public DataTemplate ItemTemplate
        {
            get { return (DataTemplate)GetValue(ItemTemplateProperty); }
            set { SetValue(ItemTemplateProperty, value); }
        }

        public object SelectedItem
        {
            get { return GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }

        public event EventHandler CurrentPageChanged;
        public event NotifyCollectionChangedEventHandler PagesChanged;

        protected virtual T CreateDefault(object item) => default(T);

        protected override bool OnBackButtonPressed()
        {
            if (CurrentPage != null && CurrentPage.SendBackButtonPressed())
                return true;
            return base.OnBackButtonPressed();
        }

        protected virtual void OnCurrentPageChanged() => CurrentPageChanged?.Invoke(this, EventArgs.Empty);

        protected virtual void OnPagesChanged(NotifyCollectionChangedEventArgs e) => PagesChanged?.Invoke(this, e);

        protected override void LayoutChildren(double x, double y, double width, double height)
        {
            CurrentPage?.Layout(new Rectangle(x, y, width, height));
        }

        void OnChildrenChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (CurrentPage == null || !m_Children.Contains(CurrentPage))
                CurrentPage = m_Children.FirstOrDefault();
            OnPagesChanged(e);
        }
    }

    public class TabbedPage : MultiPage<Page>, IElementConfiguration<TabbedPage>
    {
        public static readonly BindableProperty BarBackgroundColorProperty = BindableProperty.Create(nameof(BarBackgroundColor), typeof(Color), typeof(TabbedPage), Color.Default);
        public static readonly BindableProperty BarTextColorProperty = BindableProperty.Create(nameof(BarTextColor), typeof(Color), typeof(TabbedPage), Color.Default);
        public static readonly BindableProperty UnselectedTabColorProperty = BindableProperty.Create(nameof(UnselectedTabColor), typeof(Color), typeof(TabbedPage), default(Color));
        public static readonly BindableProperty SelectedTabColorProperty = BindableProperty.Create(nameof(SelectedTabColor), typeof(Color), typeof(TabbedPage), default(Color));

        // The height the Android tab bar takes.
        const double TabBarHeight = 56;

        readonly Lazy<PlatformConfigurationRegistry<TabbedPage>> m_Platforms;

        public TabbedPage()
        {
            m_Platforms = new Lazy<PlatformConfigurationRegistry<TabbedPage>>(() => new PlatformConfigurationRegistry<TabbedPage>(this));
        }

        public Color BarBackgroundColor
        {
            get { return (Color)GetValue(BarBackgroundColorProperty); }
            set { SetValue(BarBackgroundColorProperty, value); }
        }

        public Color BarTextColor
        {
            get { return (Color)GetValue(BarTextColorProperty); }
            set { SetValue(BarTextColorProperty, value); }
        }

        public Color UnselectedTabColor
        {
            get { return (Color)GetValue(UnselectedTabColorProperty); }
            set { SetValue(UnselectedTabColorProperty, value); }
        }

        public Color SelectedTabColor
        {
            get { return (Color)GetValue(SelectedTabColorProperty); }
            set { SetValue(SelectedTabColorProperty, value); }
        }

        public new IPlatformElementConfiguration<T, TabbedPage> On<T>() where T : IConfigPlatform => m_Platforms.Value.On<T>();

        protected override Page CreateDefault(object item)
        {
            var page = new Page();
            if (item != null)
                page.Title = item.ToString();
            return page;
        }

        protected override void LayoutChildren(double x, double y, double width, double height)
        {
            // Xamarin.Forms leaves placing the tab bar to the renderer; this stub cuts
            // TabBarHeight off the bottom of the current page. For example, in bounds 360 by 640
            // the page gets 360 by 584 at the top. With a height under 56 it gets height 0.
            CurrentPage?.Layout(new Rectangle(x, y, width, Math.Max(0, height - TabBarHeight)));
        }
    }

    public class CarouselPage : MultiPage<ContentPage>
    {
    }
}
