// Stands in for Xamarin.Forms' type converters (TypeConverter, TypeConverterAttribute and the converters of its value types) used by XAML and bindings.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Xamarin.Forms
{
    /// <summary>
    /// Parses the invariant strings that XAML and bindings supply into Xamarin.Forms values. Each
    /// converter overrides ConvertFromInvariantString, and most throw InvalidOperationException on
    /// input they cannot read, while the base TypeConverter routes that call to the obsolete
    /// ConvertFrom overloads. Named values such as colors, layout options and keyboards are looked
    /// up by reflection on public static members of the target type. The row and column collection
    /// converters reuse GridLengthTypeConverter for each comma-separated entry.
    /// TypeConversionHelper builds a converter from a TypeConverterAttribute on a member or on its
    /// type, caching the per-type result (null included) in a concurrent dictionary, and separately
    /// searches for a matching op_Implicit operator.
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    public sealed class TypeConverterAttribute : Attribute
    {
        public static readonly TypeConverterAttribute Default = new TypeConverterAttribute();

        public TypeConverterAttribute()
        {
            ConverterTypeName = "";
        }

        public TypeConverterAttribute(string typeName)
        {
            ConverterTypeName = typeName;
        }

        public TypeConverterAttribute(Type type)
        {
            ConverterTypeName = type.AssemblyQualifiedName;
        }

        public string ConverterTypeName { get; }

        public override bool Equals(object obj) => obj is TypeConverterAttribute other && other.ConverterTypeName == ConverterTypeName;
        public override int GetHashCode() => ConverterTypeName?.GetHashCode() ?? 0;
    }

    public abstract class TypeConverter
    {
        public virtual bool CanConvertFrom(Type sourceType)
        {
            if (sourceType == null)
                throw new ArgumentNullException(nameof(sourceType));
            return sourceType == typeof(string);
        }

        [Obsolete("ConvertFrom is obsolete as of version 2.2.0. Please use ConvertFromInvariantString (string) instead.")]
        public virtual object ConvertFrom(object o) => null;

        /// <summary>
        /// This overload returns null here, whereas Xamarin.Forms forwards it to
        /// ConvertFrom(object). So in this stub, a converter that overrides only the one-argument
        /// ConvertFrom is never reached through ConvertFromInvariantString.
        /// </summary>
        [Obsolete("ConvertFrom is obsolete as of version 2.2.0. Please use ConvertFromInvariantString (string) instead.")]
        public virtual object ConvertFrom(CultureInfo culture, object o) => null;

        public virtual object ConvertFromInvariantString(string value)
        {
#pragma warning disable 0618
            return ConvertFrom(CultureInfo.InvariantCulture, value);
#pragma warning restore
        }

        public virtual string ConvertToInvariantString(object value) => throw new NotSupportedException();
    }

    public class ColorTypeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            if (value == null)
                throw new InvalidOperationException($"Cannot convert \"{value}\" into {typeof(Color)}");
            value = value.Trim();
            if (value.StartsWith("#", StringComparison.Ordinal))
                return Color.FromHex(value);
            if (value.StartsWith("rgb", StringComparison.OrdinalIgnoreCase) || value.StartsWith("hsl", StringComparison.OrdinalIgnoreCase))
                return FromFunction(value);
            string[] parts = value.Split('.');
            if (parts.Length == 1 || (parts.Length == 2 && parts[0] == "Color"))
            {
                string name = parts[parts.Length - 1];
                if (string.Equals(name, "Default", StringComparison.OrdinalIgnoreCase))
                    return Color.Default;
                if (string.Equals(name, "Accent", StringComparison.OrdinalIgnoreCase))
                    return Color.Accent;
                FieldInfo field = typeof(Color).GetFields(BindingFlags.Public | BindingFlags.Static)
                    .FirstOrDefault(f => f.FieldType == typeof(Color) && string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
                if (field != null)
                    return (Color)field.GetValue(null);
            }
            throw new InvalidOperationException($"Cannot convert \"{value}\" into {typeof(Color)}");
        }

        static Color FromFunction(string value)
        {
            int open = value.IndexOf('(');
            int close = value.LastIndexOf(')');
            if (open == -1 || close < open)
                throw new InvalidOperationException($"Cannot convert \"{value}\" into {typeof(Color)}");
            string name = value.Substring(0, open).Trim().ToLowerInvariant();
            string[] args = value.Substring(open + 1, close - open - 1).Split(',').Select(a => a.Trim()).ToArray();
            double Component(string text, double scale)
            {
                if (text.EndsWith("%", StringComparison.Ordinal))
                    return double.Parse(text.TrimEnd('%'), CultureInfo.InvariantCulture) / 100.0;
                return double.Parse(text, CultureInfo.InvariantCulture) / scale;
            }
            double alpha = args.Length > 3 ? Component(args[3], 1) : 1;
            if (name.StartsWith("rgb", StringComparison.Ordinal))
                return new Color(Component(args[0], 255), Component(args[1], 255), Component(args[2], 255), alpha);
            return Color.FromHsla(Component(args[0], 360), Component(args[1], 100), Component(args[2], 100), alpha);
        }

        public override string ConvertToInvariantString(object value) => value is Color color ? color.ToHex() : throw new NotSupportedException();
    }

    public class ThicknessTypeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            if (value != null)
            {
                value = value.Trim();
                string[] thickness = value.Contains(",") ? value.Split(',') : value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                double[] v = new double[thickness.Length];
                bool ok = true;
                for (int i = 0; i < thickness.Length; i++)
                    ok &= double.TryParse(thickness[i], NumberStyles.Number, CultureInfo.InvariantCulture, out v[i]);
                if (ok)
                {
                    switch (thickness.Length)
                    {
                        case 1: return new Thickness(v[0]);
                        case 2: return new Thickness(v[0], v[1]);
                        case 4: return new Thickness(v[0], v[1], v[2], v[3]);
                    }
                }
            }
            throw new InvalidOperationException($"Cannot convert \"{value}\" into {typeof(Thickness)}");
        }

        public override string ConvertToInvariantString(object value) => value is Thickness t ? t.ToString() : throw new NotSupportedException();
    }

    public sealed class LayoutOptionsConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            if (value != null)
            {
                string[] parts = value.Trim().Split('.');
                if (parts.Length == 1 || (parts.Length == 2 && parts[0] == "LayoutOptions"))
                {
                    FieldInfo field = typeof(LayoutOptions).GetField(parts[parts.Length - 1], BindingFlags.Public | BindingFlags.Static);
                    if (field != null)
                        return (LayoutOptions)field.GetValue(null);
                }
            }
            throw new InvalidOperationException($"Cannot convert \"{value}\" into {typeof(LayoutOptions)}");
        }

        public override string ConvertToInvariantString(object value) => value is LayoutOptions o ? o.ToString() : throw new NotSupportedException();
    }

    public class GridLengthTypeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            if (value == null)
                return null;
            value = value.Trim();
            if (string.Equals(value, "auto", StringComparison.OrdinalIgnoreCase))
                return GridLength.Auto;
            if (value == "*")
                return GridLength.Star;
            if (value.EndsWith("*", StringComparison.Ordinal) && double.TryParse(value.Substring(0, value.Length - 1), NumberStyles.Number, CultureInfo.InvariantCulture, out double stars))
                return new GridLength(stars, GridUnitType.Star);
            if (double.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out double length))
                return new GridLength(length);
            throw new FormatException($"Invalid GridLength format: {value}");
        }
    }

    public class RowDefinitionCollectionTypeConverter : TypeConverter
    {
        /// <summary>
        /// A null value throws NullReferenceException at the Split call in this stub, unlike
        /// Xamarin.Forms, which checks for null and throws InvalidOperationException.
        /// </summary>
        public override object ConvertFromInvariantString(string value)
        {
            var converter = new GridLengthTypeConverter();
            var definitions = new RowDefinitionCollection();
            foreach (string length in value.Split(','))
                definitions.Add(new RowDefinition { Height = (GridLength)converter.ConvertFromInvariantString(length) });
            return definitions;
        }
    }

    public class ColumnDefinitionCollectionTypeConverter : TypeConverter
    {
        /// <summary>
        /// A null value throws NullReferenceException at the Split call in this stub, unlike
        /// Xamarin.Forms, which checks for null and throws InvalidOperationException.
        /// </summary>
        public override object ConvertFromInvariantString(string value)
        {
            var converter = new GridLengthTypeConverter();
            var definitions = new ColumnDefinitionCollection();
            foreach (string length in value.Split(','))
                definitions.Add(new ColumnDefinition { Width = (GridLength)converter.ConvertFromInvariantString(length) });
            return definitions;
        }
    }

    public class SizeTypeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            string[] xy = value?.Split(',');
            if (xy != null && xy.Length == 2 && double.TryParse(xy[0], NumberStyles.Number, CultureInfo.InvariantCulture, out double w)
                && double.TryParse(xy[1], NumberStyles.Number, CultureInfo.InvariantCulture, out double h))
                return new Size(w, h);
            throw new InvalidOperationException($"Cannot convert \"{value}\" into {typeof(Size)}");
        }
    }

    public class PointTypeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            string[] xy = value?.Split(',');
            if (xy != null && xy.Length == 2 && double.TryParse(xy[0], NumberStyles.Number, CultureInfo.InvariantCulture, out double x)
                && double.TryParse(xy[1], NumberStyles.Number, CultureInfo.InvariantCulture, out double y))
                return new Point(x, y);
            throw new InvalidOperationException($"Cannot convert \"{value}\" into {typeof(Point)}");
        }
    }

    public class RectangleTypeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            string[] xywh = value?.Split(',');
            if (xywh != null && xywh.Length == 4
                && double.TryParse(xywh[0], NumberStyles.Number, CultureInfo.InvariantCulture, out double x)
                && double.TryParse(xywh[1], NumberStyles.Number, CultureInfo.InvariantCulture, out double y)
                && double.TryParse(xywh[2], NumberStyles.Number, CultureInfo.InvariantCulture, out double w)
                && double.TryParse(xywh[3], NumberStyles.Number, CultureInfo.InvariantCulture, out double h))
                return new Rectangle(x, y, w, h);
            throw new InvalidOperationException($"Cannot convert \"{value}\" into {typeof(Rectangle)}");
        }
    }

    // AbsoluteLayout.LayoutBounds: "x, y", or "x, y, width, height" where a size may be AutoSize.
    public sealed class BoundsTypeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            if (value != null)
            {
                string[] xywh = value.Split(',');
                if (xywh.Length == 2 || xywh.Length == 4)
                {
                    bool ok = double.TryParse(xywh[0], NumberStyles.Number, CultureInfo.InvariantCulture, out double x)
                        & double.TryParse(xywh[1], NumberStyles.Number, CultureInfo.InvariantCulture, out double y);
                    double w = AbsoluteLayout.AutoSize, h = AbsoluteLayout.AutoSize;
                    if (xywh.Length == 4)
                    {
                        ok &= xywh[2].Trim() == "AutoSize" || double.TryParse(xywh[2], NumberStyles.Number, CultureInfo.InvariantCulture, out w);
                        ok &= xywh[3].Trim() == "AutoSize" || double.TryParse(xywh[3], NumberStyles.Number, CultureInfo.InvariantCulture, out h);
                        if (xywh[2].Trim() == "AutoSize")
                            w = AbsoluteLayout.AutoSize;
                        if (xywh[3].Trim() == "AutoSize")
                            h = AbsoluteLayout.AutoSize;
                    }
                    if (ok)
                        return new Rectangle(x, y, w, h);
                }
            }
            throw new InvalidOperationException($"Cannot convert \"{value}\" into {typeof(Rectangle)}");
        }
    }

    public class KeyboardTypeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            if (value != null)
            {
                string[] parts = value.Trim().Split('.');
                if (parts.Length == 1 || (parts.Length == 2 && parts[0] == "Keyboard"))
                {
                    PropertyInfo property = typeof(Keyboard).GetProperty(parts[parts.Length - 1], BindingFlags.Public | BindingFlags.Static);
                    if (property != null && property.PropertyType == typeof(Keyboard))
                        return (Keyboard)property.GetValue(null);
                }
            }
            throw new InvalidOperationException($"Cannot convert \"{value}\" into {typeof(Keyboard)}");
        }
    }

    public class FontSizeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            if (value != null)
            {
                value = value.Trim();
                if (double.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out double size))
                    return size;
                if (value.StartsWith("NamedSize.", StringComparison.Ordinal))
                    value = value.Substring("NamedSize.".Length);
                if (Enum.TryParse(value, out NamedSize namedSize))
                    return Device.GetNamedSize(namedSize, typeof(Label));
            }
            throw new InvalidOperationException($"Cannot convert \"{value}\" into {typeof(double)}");
        }
    }

    public class FontAttributesConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            if (string.IsNullOrEmpty(value))
                return FontAttributes.None;
            FontAttributes attributes = FontAttributes.None;
            foreach (string part in value.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string name = part.Trim();
                if (name.StartsWith("FontAttributes.", StringComparison.Ordinal))
                    name = name.Substring("FontAttributes.".Length);
                if (!Enum.TryParse(name, true, out FontAttributes one))
                    throw new InvalidOperationException($"Cannot convert \"{value}\" into {typeof(FontAttributes)}");
                attributes |= one;
            }
            return attributes;
        }
    }

    public class TextDecorationConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            TextDecorations result = TextDecorations.None;
            if (value == null)
                throw new InvalidOperationException($"Cannot convert \"{value}\" into {typeof(TextDecorations)}");
            foreach (string part in value.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string name = part.Trim();
                if (name.StartsWith("TextDecorations.", StringComparison.Ordinal))
                    name = name.Substring("TextDecorations.".Length);
                if (string.Equals(name, "line-through", StringComparison.OrdinalIgnoreCase))
                    name = "Strikethrough";
                if (!Enum.TryParse(name, true, out TextDecorations one))
                    throw new InvalidOperationException($"Cannot convert \"{value}\" into {typeof(TextDecorations)}");
                result |= one;
            }
            return result;
        }
    }

    public sealed class ImageSourceConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            if (value == null)
                throw new InvalidOperationException($"Cannot convert \"{value}\" into {typeof(ImageSource)}");
            return Uri.TryCreate(value, UriKind.Absolute, out Uri uri) && uri.Scheme != "file" ? ImageSource.FromUri(uri) : ImageSource.FromFile(value);
        }
    }

    public class UriTypeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;
            return new Uri(value, UriKind.RelativeOrAbsolute);
        }
    }

    public class ListStringTypeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            if (value == null)
                return null;
            return value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(v => v.Trim()).ToList();
        }
    }

    public class ReferenceTypeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value) => throw new NotImplementedException();
    }
}

namespace Xamarin.Forms.Internals
{
    // Finds the TypeConverter of a type or a property, and implicit conversion operators.
    public static class TypeConversionHelper
    {
        static readonly ConcurrentDictionary<Type, TypeConverter> s_converters = new ConcurrentDictionary<Type, TypeConverter>();

        public static TypeConverter GetConverter(Type type)
        {
            if (type == null)
                return null;
            return s_converters.GetOrAdd(type, t => CreateConverter(t.GetCustomAttribute<TypeConverterAttribute>(true)));
        }

        public static TypeConverter GetConverter(MemberInfo member)
        {
            TypeConverterAttribute attribute = member?.GetCustomAttribute<TypeConverterAttribute>(true);
            if (attribute != null)
                return CreateConverter(attribute);
            Type type = (member as PropertyInfo)?.PropertyType ?? (member as FieldInfo)?.FieldType;
            return GetConverter(type);
        }

        static TypeConverter CreateConverter(TypeConverterAttribute attribute)
        {
            if (attribute == null || string.IsNullOrEmpty(attribute.ConverterTypeName))
                return null;
            Type converterType = Type.GetType(attribute.ConverterTypeName);
            if (converterType == null || !typeof(TypeConverter).IsAssignableFrom(converterType))
                return null;
            return (TypeConverter)Activator.CreateInstance(converterType);
        }

        public static MethodInfo GetImplicitConversionOperator(Type onType, Type fromType, Type toType)
        {
            foreach (MethodInfo method in onType.GetMethods(BindingFlags.Public | BindingFlags.Static))
            {
                if (method.Name != "op_Implicit" || method.ReturnType != toType)
                    continue;
                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length == 1 && parameters[0].ParameterType.IsAssignableFrom(fromType))
                    return method;
            }
            return null;
        }
    }
}
