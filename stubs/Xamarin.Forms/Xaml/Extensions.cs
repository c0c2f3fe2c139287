// Stands in for Xamarin.Forms.Xaml.Extensions: LoadFromXaml, the run-time entry the generated InitializeComponent() calls.
using System;
using Xamarin.Forms.Xaml.Internals;

namespace Xamarin.Forms.Xaml
{
    public static class Extensions
    {
        /// <summary>Loads the .xaml embedded in callingType's assembly for callingType and builds it onto view.</summary>
        public static TXaml LoadFromXaml<TXaml>(this TXaml view, Type callingType)
        {
            if (callingType == null)
                throw new ArgumentNullException(nameof(callingType));
            XamlResource resource = XamlResourceLocator.Find(callingType);
            if (resource == null)
                throw new XamlParseException($"No embedded XAML found for {callingType.FullName} in {callingType.Assembly.GetName().Name}", null);
            XamlBuilder.Load(view, resource.Text, callingType, resource.Name);
            return view;
        }

        /// <summary>Builds the given XAML text onto view.</summary>
        public static TXaml LoadFromXaml<TXaml>(this TXaml view, string xaml)
        {
            if (xaml == null)
                throw new ArgumentNullException(nameof(xaml));
            XamlBuilder.Load(view, xaml, view?.GetType(), null);
            return view;
        }
    }
}
