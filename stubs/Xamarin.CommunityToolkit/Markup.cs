// Stands in for Xamarin.CommunityToolkit.Markup: the fluent extensions the app's C# pages use (Bind, BindTapGesture, TapGesture, Assign, Invoke, grid rows and columns, layout options, Margin).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Xamarin.Forms;

namespace Xamarin.CommunityToolkit.Markup
{
    public static class BindableObjectExtensions
    {
        const string bindingContextPath = ".";

        public static TBindable Bind<TBindable>(this TBindable bindable, BindableProperty targetProperty, string path = bindingContextPath, BindingMode mode = BindingMode.Default,
            IValueConverter converter = null, object converterParameter = null, string stringFormat = null, object source = null, object targetNullValue = null, object fallbackValue = null)
            where TBindable : BindableObject
        {
            bindable.SetBinding(targetProperty, new Binding(path, mode, converter, converterParameter, stringFormat, source)
            {
                TargetNullValue = targetNullValue,
                FallbackValue = fallbackValue,
            });
            return bindable;
        }

        // Binds with an inline conversion.
        public static TBindable Bind<TBindable, TSource, TDest>(this TBindable bindable, BindableProperty targetProperty, string path = bindingContextPath, BindingMode mode = BindingMode.Default,
            Func<TSource, TDest> convert = null, Func<TDest, TSource> convertBack = null, object converterParameter = null, string stringFormat = null, object source = null,
            object targetNullValue = null, object fallbackValue = null)
            where TBindable : BindableObject
        {
            return bindable.Bind(targetProperty, path, mode, new FuncConverter<TSource, TDest>(convert, convertBack), converterParameter, stringFormat, source, targetNullValue, fallbackValue);
        }

        // The inline conversion under the parameter name the app's settings pages give it (converter:).
        public static TBindable Bind<TBindable, TSource, TDest>(this TBindable bindable, BindableProperty targetProperty, string path, BindingMode mode = BindingMode.Default,
            Func<TSource, TDest> converter = null)
            where TBindable : BindableObject
        {
            return bindable.Bind(targetProperty, path, mode, new FuncConverter<TSource, TDest>(converter));
        }

        // Binds the default property of the element's type (a tap recognizer's Command, a label's Text…).
        public static TBindable Bind<TBindable>(this TBindable bindable, string path = bindingContextPath, BindingMode mode = BindingMode.Default, IValueConverter converter = null,
            object converterParameter = null, string stringFormat = null, object source = null, object targetNullValue = null, object fallbackValue = null)
            where TBindable : BindableObject
        {
            return bindable.Bind(DefaultBindableProperties.GetFor(bindable), path, mode, converter, converterParameter, stringFormat, source, targetNullValue, fallbackValue);
        }

        public static TBindable Assign<TBindable, TVariable>(this TBindable bindable, out TVariable variable) where TBindable : BindableObject, TVariable
        {
            variable = bindable;
            return bindable;
        }

        public static TBindable Invoke<TBindable>(this TBindable bindable, Action<TBindable> action) where TBindable : BindableObject
        {
            action?.Invoke(bindable);
            return bindable;
        }
    }

    public static class DefaultBindableProperties
    {
        /// <summary>
        /// Only TapGestureRecognizer has a default property here, so Bind without a property throws
        /// for every other type, a Label included; the toolkit's table also maps many common views,
        /// such as Label to its Text property.
        /// </summary>
        static readonly Dictionary<Type, BindableProperty> s_properties = new Dictionary<Type, BindableProperty>
        {
            { typeof(TapGestureRecognizer), TapGestureRecognizer.CommandProperty },
        };

        // The default property of the type or its nearest base type.
        public static BindableProperty GetFor(BindableObject bindable)
        {
            for (Type type = bindable.GetType(); type != null; type = type.BaseType)
                if (s_properties.TryGetValue(type, out BindableProperty property))
                    return property;
            throw new ArgumentException("No default bindable property is registered for BindableObject type " + bindable.GetType().FullName +
                "; specify the property when calling Bind()");
        }
    }

    // An IValueConverter over the functions given to Bind.
    public class FuncConverter<TSource, TDest> : IValueConverter
    {
        readonly Func<TSource, TDest> m_Convert;
        readonly Func<TDest, TSource> m_ConvertBack;

        public FuncConverter(Func<TSource, TDest> convert = null, Func<TDest, TSource> convertBack = null)
        {
            m_Convert = convert;
            m_ConvertBack = convertBack;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (m_Convert == null)
                return default(TDest);
            return m_Convert(value is TSource source ? source : default(TSource));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (m_ConvertBack == null)
                return default(TSource);
            return m_ConvertBack(value is TDest dest ? dest : default(TDest));
        }
    }

    public static class ElementGesturesExtensions
    {
        // Adds a tap recognizer whose Command is bound to commandPath (and CommandParameter to parameterPath, when given).
        public static TGestureElement BindTapGesture<TGestureElement>(this TGestureElement gestureElement, string commandPath, object commandSource = null, string parameterPath = null,
            object parameterSource = null) where TGestureElement : View
        {
            var tap = new TapGestureRecognizer();
            tap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding(commandPath, source: commandSource));
            if (parameterPath != null)
                tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding(parameterPath, source: parameterSource));
            gestureElement.GestureRecognizers.Add(tap);
            return gestureElement;
        }

        public static TGestureElement TapGesture<TGestureElement>(this TGestureElement gestureElement, Action<TapGestureRecognizer> init, int? numberOfTapsRequired = null)
            where TGestureElement : View
        {
            var tap = new TapGestureRecognizer();
            if (numberOfTapsRequired.HasValue)
                tap.NumberOfTapsRequired = numberOfTapsRequired.Value;
            init?.Invoke(tap);
            gestureElement.GestureRecognizers.Add(tap);
            return gestureElement;
        }
    }

    public static class ViewInGridExtensions
    {
        public static TView Row<TView>(this TView view, int row) where TView : View
        {
            Grid.SetRow(view, row);
            return view;
        }

        public static TView Row<TView>(this TView view, int row, int span) where TView : View
        {
            Grid.SetRow(view, row);
            Grid.SetRowSpan(view, span);
            return view;
        }

        public static TView RowSpan<TView>(this TView view, int span) where TView : View
        {
            Grid.SetRowSpan(view, span);
            return view;
        }

        public static TView Column<TView>(this TView view, int column) where TView : View
        {
            Grid.SetColumn(view, column);
            return view;
        }

        public static TView Column<TView>(this TView view, int column, int span) where TView : View
        {
            Grid.SetColumn(view, column);
            Grid.SetColumnSpan(view, span);
            return view;
        }

        public static TView ColumnSpan<TView>(this TView view, int span) where TView : View
        {
            Grid.SetColumnSpan(view, span);
            return view;
        }
    }

    public static class GridRowsColumns
    {
        public static GridLength Auto => GridLength.Auto;

        public static GridLength Star => GridLength.Star;

        public static GridLength Stars(double value) => new GridLength(value, GridUnitType.Star);

        public static class Rows
        {
            public static RowDefinitionCollection Define(params GridLength[] heights)
            {
                var rows = new RowDefinitionCollection();
                foreach (GridLength height in heights)
                    rows.Add(new RowDefinition { Height = height });
                return rows;
            }
        }

        public static class Columns
        {
            public static ColumnDefinitionCollection Define(params GridLength[] widths)
            {
                var columns = new ColumnDefinitionCollection();
                foreach (GridLength width in widths)
                    columns.Add(new ColumnDefinition { Width = width });
                return columns;
            }
        }
    }

    public static class ViewLayoutExtensions
    {
        public static TView CenterHorizontal<TView>(this TView view) where TView : View
        {
            view.HorizontalOptions = LayoutOptions.Center;
            return view;
        }

        public static TView CenterVertical<TView>(this TView view) where TView : View
        {
            view.VerticalOptions = LayoutOptions.Center;
            return view;
        }

        public static TView CenterExpandVertical<TView>(this TView view) where TView : View
        {
            view.VerticalOptions = LayoutOptions.CenterAndExpand;
            return view;
        }

        public static TView FillExpandHorizontal<TView>(this TView view) where TView : View
        {
            view.HorizontalOptions = LayoutOptions.FillAndExpand;
            return view;
        }

        public static TView FillExpandVertical<TView>(this TView view) where TView : View
        {
            view.VerticalOptions = LayoutOptions.FillAndExpand;
            return view;
        }

        public static TView Margin<TView>(this TView view, Thickness margin) where TView : View
        {
            view.Margin = margin;
            return view;
        }
    }
}
