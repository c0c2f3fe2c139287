// Stands in for Xamarin.Forms' platform-specifics (On<Android>() and friends): the values are kept on the element, no platform reads them.
using System;
using System.Collections.Generic;

namespace Xamarin.Forms
{
    /// <summary>
    /// Platform-specific values are attached BindableProperty fields in static classes named after
    /// the element they apply to. Most have Get/Set helpers that take any BindableObject, plus
    /// extension methods on IPlatformElementConfiguration that read or write the same property on
    /// config.Element and return config for chaining. A registry's On&lt;T&gt;() creates one
    /// Configuration per platform type and returns that same instance on later calls; the platform
    /// classes are empty markers used only as type arguments. Defaults come from
    /// BindableProperty.Create: OffscreenPageLimit, for example, starts at 3, and its validateValue
    /// returns false for a negative value.
    /// </summary>
    public interface IConfigPlatform
    {
    }

    public interface IConfigElement<out T> where T : Element
    {
        T Element { get; }
    }

    public interface IPlatformElementConfiguration<out TPlatform, out TElement> : IConfigElement<TElement>
        where TPlatform : IConfigPlatform
        where TElement : Element
    {
    }

    public interface IElementConfiguration<out TElement> where TElement : Element
    {
        IPlatformElementConfiguration<T, TElement> On<T>() where T : IConfigPlatform;
    }

    public class PlatformConfigurationRegistry<TElement> : IElementConfiguration<TElement> where TElement : Element
    {
        readonly TElement m_Element;
        readonly Dictionary<Type, object> m_Platforms = new Dictionary<Type, object>();

        public PlatformConfigurationRegistry(TElement element)
        {
            m_Element = element;
        }

        public IPlatformElementConfiguration<T, TElement> On<T>() where T : IConfigPlatform
        {
            if (m_Platforms.TryGetValue(typeof(T), out object configuration))
                return (IPlatformElementConfiguration<T, TElement>)configuration;
            var created = new Configuration<T, TElement>(m_Element);
            m_Platforms[typeof(T)] = created;
            return created;
        }
    }

    public class Configuration<TPlatform, TElement> : IPlatformElementConfiguration<TPlatform, TElement>
        where TPlatform : IConfigPlatform
        where TElement : Element
    {
        public Configuration(TElement element)
        {
            Element = element;
        }

        public TElement Element { get; }

        public static Configuration<TPlatform, TElement> Create(TElement element) => new Configuration<TPlatform, TElement>(element);
    }
}

namespace Xamarin.Forms.PlatformConfiguration
{
    public sealed class Android : IConfigPlatform
    {
    }

    public sealed class iOS : IConfigPlatform
    {
    }

    public sealed class Windows : IConfigPlatform
    {
    }

    public sealed class Tizen : IConfigPlatform
    {
    }

    public sealed class macOS : IConfigPlatform
    {
    }

    public sealed class GTK : IConfigPlatform
    {
    }
}

namespace Xamarin.Forms.PlatformConfiguration.AndroidSpecific
{
    using FormsApplication = Xamarin.Forms.Application;
    using FormsTabbedPage = Xamarin.Forms.TabbedPage;

    public enum WindowSoftInputModeAdjust
    {
        Pan,
        Resize,
        Unspecified,
    }

    public enum ToolbarPlacement
    {
        Default,
        Top,
        Bottom,
    }

    public static class Application
    {
        public static readonly BindableProperty WindowSoftInputModeAdjustProperty = BindableProperty.Create("WindowSoftInputModeAdjust", typeof(WindowSoftInputModeAdjust), typeof(Application), WindowSoftInputModeAdjust.Pan);

        public static WindowSoftInputModeAdjust GetWindowSoftInputModeAdjust(BindableObject element) => (WindowSoftInputModeAdjust)element.GetValue(WindowSoftInputModeAdjustProperty);
        public static void SetWindowSoftInputModeAdjust(BindableObject element, WindowSoftInputModeAdjust value) => element.SetValue(WindowSoftInputModeAdjustProperty, value);
        public static WindowSoftInputModeAdjust GetWindowSoftInputModeAdjust(this IPlatformElementConfiguration<Android, FormsApplication> config) => GetWindowSoftInputModeAdjust(config.Element);

        public static IPlatformElementConfiguration<Android, FormsApplication> UseWindowSoftInputModeAdjust(this IPlatformElementConfiguration<Android, FormsApplication> config, WindowSoftInputModeAdjust value)
        {
            SetWindowSoftInputModeAdjust(config.Element, value);
            return config;
        }
    }

    public static class TabbedPage
    {
        public static readonly BindableProperty IsSwipePagingEnabledProperty = BindableProperty.Create("IsSwipePagingEnabled", typeof(bool), typeof(TabbedPage), true);
        public static readonly BindableProperty IsSmoothScrollEnabledProperty = BindableProperty.Create("IsSmoothScrollEnabled", typeof(bool), typeof(TabbedPage), true);
        public static readonly BindableProperty OffscreenPageLimitProperty = BindableProperty.Create("OffscreenPageLimit", typeof(int), typeof(TabbedPage), 3, validateValue: (b, v) => (int)v >= 0);
        public static readonly BindableProperty ToolbarPlacementProperty = BindableProperty.Create("ToolbarPlacement", typeof(ToolbarPlacement), typeof(TabbedPage), ToolbarPlacement.Top);

        public static bool GetIsSwipePagingEnabled(BindableObject element) => (bool)element.GetValue(IsSwipePagingEnabledProperty);
        public static void SetIsSwipePagingEnabled(BindableObject element, bool value) => element.SetValue(IsSwipePagingEnabledProperty, value);
        public static bool IsSwipePagingEnabled(this IPlatformElementConfiguration<Android, FormsTabbedPage> config) => GetIsSwipePagingEnabled(config.Element);

        public static IPlatformElementConfiguration<Android, FormsTabbedPage> SetIsSwipePagingEnabled(this IPlatformElementConfiguration<Android, FormsTabbedPage> config, bool value)
        {
            SetIsSwipePagingEnabled(config.Element, value);
            return config;
        }

        public static IPlatformElementConfiguration<Android, FormsTabbedPage> EnableSwipePaging(this IPlatformElementConfiguration<Android, FormsTabbedPage> config) => config.SetIsSwipePagingEnabled(true);
        public static IPlatformElementConfiguration<Android, FormsTabbedPage> DisableSwipePaging(this IPlatformElementConfiguration<Android, FormsTabbedPage> config) => config.SetIsSwipePagingEnabled(false);

        public static bool GetIsSmoothScrollEnabled(BindableObject element) => (bool)element.GetValue(IsSmoothScrollEnabledProperty);
        public static void SetIsSmoothScrollEnabled(BindableObject element, bool value) => element.SetValue(IsSmoothScrollEnabledProperty, value);

        public static IPlatformElementConfiguration<Android, FormsTabbedPage> SetIsSmoothScrollEnabled(this IPlatformElementConfiguration<Android, FormsTabbedPage> config, bool value)
        {
            SetIsSmoothScrollEnabled(config.Element, value);
            return config;
        }

        public static int GetOffscreenPageLimit(BindableObject element) => (int)element.GetValue(OffscreenPageLimitProperty);
        public static void SetOffscreenPageLimit(BindableObject element, int value) => element.SetValue(OffscreenPageLimitProperty, value);

        public static IPlatformElementConfiguration<Android, FormsTabbedPage> SetOffscreenPageLimit(this IPlatformElementConfiguration<Android, FormsTabbedPage> config, int value)
        {
            SetOffscreenPageLimit(config.Element, value);
            return config;
        }

        public static ToolbarPlacement GetToolbarPlacement(BindableObject element) => (ToolbarPlacement)element.GetValue(ToolbarPlacementProperty);
        public static void SetToolbarPlacement(BindableObject element, ToolbarPlacement value) => element.SetValue(ToolbarPlacementProperty, value);

        public static IPlatformElementConfiguration<Android, FormsTabbedPage> SetToolbarPlacement(this IPlatformElementConfiguration<Android, FormsTabbedPage> config, ToolbarPlacement value)
        {
            SetToolbarPlacement(config.Element, value);
            return config;
        }
    }
}

namespace Xamarin.Forms.PlatformConfiguration.iOSSpecific
{
    using FormsPage = Xamarin.Forms.Page;

    public static class Page
    {
        public static readonly BindableProperty UseSafeAreaProperty = BindableProperty.Create("UseSafeArea", typeof(bool), typeof(Page), false);
        public static readonly BindableProperty SafeAreaInsetsProperty = BindableProperty.Create("SafeAreaInsets", typeof(Thickness), typeof(Page), default(Thickness));

        public static bool GetUseSafeArea(BindableObject element) => (bool)element.GetValue(UseSafeAreaProperty);
        public static void SetUseSafeArea(BindableObject element, bool value) => element.SetValue(UseSafeAreaProperty, value);
        public static bool UsingSafeArea(this IPlatformElementConfiguration<iOS, FormsPage> config) => GetUseSafeArea(config.Element);

        public static IPlatformElementConfiguration<iOS, FormsPage> SetUseSafeArea(this IPlatformElementConfiguration<iOS, FormsPage> config, bool value)
        {
            SetUseSafeArea(config.Element, value);
            return config;
        }

        public static Thickness SafeAreaInsets(this IPlatformElementConfiguration<iOS, FormsPage> config) => (Thickness)config.Element.GetValue(SafeAreaInsetsProperty);

        public static IPlatformElementConfiguration<iOS, FormsPage> SetSafeAreaInsets(this IPlatformElementConfiguration<iOS, FormsPage> config, Thickness value)
        {
            config.Element.SetValue(SafeAreaInsetsProperty, value);
            return config;
        }
    }
}

namespace Xamarin.Forms.PlatformConfiguration.WindowsSpecific
{
    using FormsApplication = Xamarin.Forms.Application;
    using FormsTabbedPage = Xamarin.Forms.TabbedPage;

    public static class Application
    {
        public static readonly BindableProperty ImageDirectoryProperty = BindableProperty.Create("ImageDirectory", typeof(string), typeof(FormsApplication), string.Empty);

        public static string GetImageDirectory(BindableObject config) => (string)config.GetValue(ImageDirectoryProperty);
        public static void SetImageDirectory(BindableObject config, string value) => config.SetValue(ImageDirectoryProperty, value);
        public static string GetImageDirectory(this IPlatformElementConfiguration<Windows, FormsApplication> config) => GetImageDirectory(config.Element);

        public static IPlatformElementConfiguration<Windows, FormsApplication> SetImageDirectory(this IPlatformElementConfiguration<Windows, FormsApplication> config, string value)
        {
            SetImageDirectory(config.Element, value);
            return config;
        }
    }

    public static class TabbedPage
    {
        public static readonly BindableProperty HeaderIconsEnabledProperty = BindableProperty.Create("HeaderIconsEnabled", typeof(bool), typeof(TabbedPage), true);
        public static readonly BindableProperty HeaderIconsSizeProperty = BindableProperty.Create("HeaderIconsSize", typeof(Size), typeof(TabbedPage), new Size(16, 16));

        public static bool GetHeaderIconsEnabled(BindableObject element) => (bool)element.GetValue(HeaderIconsEnabledProperty);
        public static void SetHeaderIconsEnabled(BindableObject element, bool value) => element.SetValue(HeaderIconsEnabledProperty, value);
        public static bool GetHeaderIconsEnabled(this IPlatformElementConfiguration<Windows, FormsTabbedPage> config) => GetHeaderIconsEnabled(config.Element);

        public static IPlatformElementConfiguration<Windows, FormsTabbedPage> SetHeaderIconsEnabled(this IPlatformElementConfiguration<Windows, FormsTabbedPage> config, bool value)
        {
            SetHeaderIconsEnabled(config.Element, value);
            return config;
        }

        public static Size GetHeaderIconsSize(BindableObject element) => (Size)element.GetValue(HeaderIconsSizeProperty);
        public static void SetHeaderIconsSize(BindableObject element, Size value) => element.SetValue(HeaderIconsSizeProperty, value);
        public static Size GetHeaderIconsSize(this IPlatformElementConfiguration<Windows, FormsTabbedPage> config) => GetHeaderIconsSize(config.Element);

        public static IPlatformElementConfiguration<Windows, FormsTabbedPage> SetHeaderIconsSize(this IPlatformElementConfiguration<Windows, FormsTabbedPage> config, Size value)
        {
            SetHeaderIconsSize(config.Element, value);
            return config;
        }

        public static void EnableHeaderIcons(this IPlatformElementConfiguration<Windows, FormsTabbedPage> config) => SetHeaderIconsEnabled(config.Element, true);
        public static void DisableHeaderIcons(this IPlatformElementConfiguration<Windows, FormsTabbedPage> config) => SetHeaderIconsEnabled(config.Element, false);
    }
}
