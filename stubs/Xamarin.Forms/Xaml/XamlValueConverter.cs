// Stands in for the Xamarin.Forms XAML value conversion (its TypeConverters: Color, Thickness, GridLength, LayoutOptions, Rectangle, ImageSource, Keyboard, FontSize, enums, numbers…).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Xamarin.Forms.Xaml.Internals
{
    internal static class XamlValueConverter
    {
        public static readonly object Failed = new object();

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>Converts value (a XAML string or an already built object) to target; member gives [TypeConverter] on the property; returns Failed when impossible.</summary>
        public static object Convert(object value, Type target, MemberInfo member, Func<string, Type> typeResolver, Type elementType = null)
        {
            if (target == null || target == typeof(object))
                return value;
            if (value == null)
                return target.IsValueType && Nullable.GetUnderlyingType(target) == null ? Failed : null;
            if (target.IsInstanceOfType(value))
                return value;
            if (value is string s)
                return ConvertString(s, target, member, typeResolver, elementType);

            Type underlying = Nullable.GetUnderlyingType(target);
            if (underlying != null)
                return Convert(value, underlying, member, typeResolver, elementType);

            MethodInfo op = FindOperator(target, value.GetType(), target) ?? FindOperator(value.GetType(), value.GetType(), target);
            if (op != null)
                return op.Invoke(null, new[] { value });
            if (target == typeof(string))
                return System.Convert.ToString(value, Inv);
            if (value is IConvertible && (target.IsPrimitive || target == typeof(decimal)))
            {
                try
                {
                    return System.Convert.ChangeType(value, target, Inv);
                }
                catch
                {
                }
            }
            if (target.IsEnum && value is IConvertible)
            {
                try
                {
                    return Enum.ToObject(target, value);
                }
                catch
                {
                }
            }
            return Failed;
        }

        static object ConvertString(string s, Type target, MemberInfo member, Func<string, Type> typeResolver, Type elementType)
        {
            if (target == typeof(string))
                return s;
            Type underlying = Nullable.GetUnderlyingType(target);
            if (underlying != null)
            {
                if (s.Trim().Length == 0 || s.Trim() == "null")
                    return null;
                target = underlying;
            }
            string t = s.Trim();

            if (target.IsEnum)
            {
                try
                {
                    return Enum.Parse(target, t.Replace('|', ','), true);
                }
                catch (ArgumentException)
                {
                    string stripped = StripTypePrefix(t, target);
                    if (stripped != t)
                        return ConvertString(stripped, target, member, typeResolver, elementType);
                    return Failed;
                }
            }
            object primitive = ConvertPrimitive(t, target, typeResolver);
            if (primitive != Failed)
                return primitive;

            object known = ConvertKnownFormsType(t, target);
            if (known != Failed)
                return known;

            object viaConverter = ConvertWithConverterAttribute(s, member) ;
            if (viaConverter != Failed && (viaConverter == null || target.IsInstanceOfType(viaConverter)))
                return viaConverter;
            viaConverter = ConvertWithConverterAttribute(s, target);
            if (viaConverter != Failed && (viaConverter == null || target.IsInstanceOfType(viaConverter)))
                return viaConverter;

            if (target == typeof(double) || target == typeof(float))
            {
                object named = NamedFontSize(t, elementType);
                if (named != Failed)
                    return target == typeof(float) ? (object)(float)(double)named : named;
            }

            object stat = StaticMember(target, StripTypePrefix(t, target));
            if (stat != Failed)
                return stat;

            MethodInfo op = FindOperator(target, typeof(string), target);
            if (op != null)
                return op.Invoke(null, new object[] { s });

            ConstructorInfo ctor = target.GetConstructor(new[] { typeof(string) });
            if (ctor != null && !target.IsAbstract)
                return ctor.Invoke(new object[] { s });

            MethodInfo parse = target.GetMethod("Parse", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string) }, null);
            if (parse != null && target.IsAssignableFrom(parse.ReturnType))
                return parse.Invoke(null, new object[] { t });

            return Failed;
        }

        static string StripTypePrefix(string s, Type target)
        {
            string prefix = target.Name + ".";
            return s.StartsWith(prefix, StringComparison.Ordinal) ? s.Substring(prefix.Length) : s;
        }

        static object ConvertPrimitive(string t, Type target, Func<string, Type> typeResolver)
        {
            const NumberStyles num = NumberStyles.Float | NumberStyles.AllowThousands;
            if (target == typeof(bool))
            {
                bool b;
                return bool.TryParse(t, out b) ? (object)b : Failed;
            }
            if (target == typeof(double))
            {
                double d;
                return double.TryParse(t, num, Inv, out d) ? (object)d : Failed;
            }
            if (target == typeof(float))
            {
                float f;
                return float.TryParse(t, num, Inv, out f) ? (object)f : Failed;
            }
            if (target == typeof(decimal))
            {
                decimal m;
                return decimal.TryParse(t, num, Inv, out m) ? (object)m : Failed;
            }
            if (target == typeof(int) || target == typeof(long) || target == typeof(short) || target == typeof(byte)
                || target == typeof(uint) || target == typeof(ulong) || target == typeof(ushort) || target == typeof(sbyte))
            {
                try
                {
                    return System.Convert.ChangeType(t, target, Inv);
                }
                catch
                {
                    return Failed;
                }
            }
            if (target == typeof(char))
                return t.Length == 1 ? (object)t[0] : Failed;
            if (target == typeof(TimeSpan))
            {
                TimeSpan ts;
                return TimeSpan.TryParse(t, Inv, out ts) ? (object)ts : Failed;
            }
            if (target == typeof(DateTime))
            {
                DateTime dt;
                return DateTime.TryParse(t, Inv, DateTimeStyles.None, out dt) ? (object)dt : Failed;
            }
            if (target == typeof(Guid))
            {
                Guid g;
                return Guid.TryParse(t, out g) ? (object)g : Failed;
            }
            if (target == typeof(Uri))
                return new Uri(t, UriKind.RelativeOrAbsolute);
            if (target == typeof(Type))
            {
                Type r = typeResolver?.Invoke(t);
                return r ?? Failed;
            }
            return Failed;
        }

        // ---- Xamarin.Forms value types, by full name so that a missing one in the stand-in costs nothing at compile time.

        static object ConvertKnownFormsType(string t, Type target)
        {
            switch (target.FullName)
            {
                case "Xamarin.Forms.Color":
                    return ConvertColor(t, target);
                case "Xamarin.Forms.Thickness":
                    return ConvertThickness(t, target);
                case "Xamarin.Forms.GridLength":
                    return ConvertGridLength(t, target);
                case "Xamarin.Forms.Rectangle":
                case "Xamarin.Forms.Rect":
                    return ConvertDoubles(t, target, 4, true);
                case "Xamarin.Forms.Point":
                case "Xamarin.Forms.Size":
                    return ConvertDoubles(t, target, 2, false);
                case "Xamarin.Forms.LayoutOptions":
                case "Xamarin.Forms.Keyboard":
                    return StaticMember(target, StripTypePrefix(t, target));
            }
            if (IsImageSource(target))
                return ConvertImageSource(t, target);
            return Failed;
        }

        static bool IsImageSource(Type target)
        {
            for (Type b = target; b != null; b = b.BaseType)
                if (b.FullName == "Xamarin.Forms.ImageSource")
                    return true;
            return false;
        }

        static object ConvertImageSource(string t, Type target)
        {
            if (t.Length == 0)
                return null;
            Uri uri;
            // Only http and https absolute URIs go to FromUri here. The Xamarin.Forms
            // ImageSourceConverter sends any absolute URI whose scheme is not file to FromUri, so
            // in this stub other schemes, such as ftp, end up in FromFile.
            if (Uri.TryCreate(t, UriKind.Absolute, out uri) && (uri.Scheme == "http" || uri.Scheme == "https"))
            {
                MethodInfo fromUri = target.GetMethod("FromUri", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy, null, new[] { typeof(Uri) }, null);
                if (fromUri != null)
                {
                    object r = fromUri.Invoke(null, new object[] { uri });
                    if (r == null || target.IsInstanceOfType(r))
                        return r;
                }
            }
            MethodInfo fromFile = target.GetMethod("FromFile", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy, null, new[] { typeof(string) }, null);
            if (fromFile != null)
            {
                object r = fromFile.Invoke(null, new object[] { t });
                if (r == null || target.IsInstanceOfType(r))
                    return r;
            }
            MethodInfo op = FindOperator(target, typeof(string), target);
            if (op != null)
                return op.Invoke(null, new object[] { t });
            return Failed;
        }

        static object ConvertThickness(string t, Type target)
        {
            double[] v = ParseDoubles(t, false);
            if (v == null)
                return Failed;
            if (v.Length == 1)
                v = new[] { v[0], v[0], v[0], v[0] };
            else if (v.Length == 2)
                v = new[] { v[0], v[1], v[0], v[1] };
            else if (v.Length != 4)
                return Failed;
            return Construct(target, v);
        }

        static object ConvertDoubles(string t, Type target, int count, bool autoSize)
        {
            double[] v = ParseDoubles(t, autoSize);
            if (v == null || v.Length != count)
                return Failed;
            return Construct(target, v);
        }

        static double[] ParseDoubles(string t, bool autoSize)
        {
            string[] parts = t.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var result = new double[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                string p = parts[i].Trim();
                if (autoSize && p.Equals("AutoSize", StringComparison.OrdinalIgnoreCase))
                {
                    result[i] = -1;
                    continue;
                }
                if (!double.TryParse(p, NumberStyles.Float, Inv, out result[i]))
                    return null;
            }
            return result;
        }

        static object Construct(Type target, double[] v)
        {
            ConstructorInfo ctor = target.GetConstructor(Enumerable.Repeat(typeof(double), v.Length).ToArray());
            if (ctor == null)
                return Failed;
            return ctor.Invoke(v.Cast<object>().ToArray());
        }

        static object ConvertGridLength(string t, Type target)
        {
            ConstructorInfo ctor = target.GetConstructors().FirstOrDefault(c =>
            {
                ParameterInfo[] p = c.GetParameters();
                return p.Length == 2 && p[0].ParameterType == typeof(double) && p[1].ParameterType.IsEnum;
            });
            if (t.Equals("Auto", StringComparison.OrdinalIgnoreCase))
            {
                object auto = StaticMember(target, "Auto");
                if (auto != Failed)
                    return auto;
                return ctor == null ? Failed : ctor.Invoke(new[] { 1.0, Enum.Parse(ctor.GetParameters()[1].ParameterType, "Auto") });
            }
            if (t.EndsWith("*", StringComparison.Ordinal))
            {
                string n = t.Substring(0, t.Length - 1).Trim();
                double factor = 1;
                if (n.Length > 0 && !double.TryParse(n, NumberStyles.Float, Inv, out factor))
                    return Failed;
                return ctor == null ? Failed : ctor.Invoke(new[] { factor, Enum.Parse(ctor.GetParameters()[1].ParameterType, "Star") });
            }
            double abs;
            if (!double.TryParse(t, NumberStyles.Float, Inv, out abs))
                return Failed;
            if (ctor != null)
                return ctor.Invoke(new[] { abs, Enum.Parse(ctor.GetParameters()[1].ParameterType, "Absolute") });
            ConstructorInfo single = target.GetConstructor(new[] { typeof(double) });
            return single == null ? Failed : single.Invoke(new object[] { abs });
        }

        static object ConvertColor(string t, Type target)
        {
            string s = t.Trim();
            if (s.StartsWith("Color.", StringComparison.Ordinal))
                s = s.Substring("Color.".Length);
            double r, g, b, a = 1;
            if (s.StartsWith("#", StringComparison.Ordinal))
            {
                if (!ParseHex(s.Substring(1), out r, out g, out b, out a))
                    return Failed;
                return MakeColor(target, r, g, b, a);
            }
            if (s.StartsWith("rgb", StringComparison.OrdinalIgnoreCase))
            {
                int open = s.IndexOf('('), close = s.IndexOf(')');
                if (open < 0 || close < open)
                    return Failed;
                string[] parts = s.Substring(open + 1, close - open - 1).Split(',');
                if (parts.Length < 3)
                    return Failed;
                double[] c = new double[4] { 0, 0, 0, 1 };
                for (int i = 0; i < parts.Length && i < 4; i++)
                {
                    string p = parts[i].Trim();
                    bool pct = p.EndsWith("%", StringComparison.Ordinal);
                    double v = double.Parse(pct ? p.TrimEnd('%') : p, Inv);
                    c[i] = pct ? v / 100 : (i < 3 ? v / 255 : v);
                }
                return MakeColor(target, c[0], c[1], c[2], c[3]);
            }
            object named = StaticMember(target, s);
            if (named != Failed)
                return named;
            string hex;
            if (s_namedColors.TryGetValue(s, out hex) && ParseHex(hex, out r, out g, out b, out a))
                return MakeColor(target, r, g, b, a);
            return Failed;
        }

        static bool ParseHex(string h, out double r, out double g, out double b, out double a)
        {
            r = g = b = 0;
            a = 1;
            if (h.Length == 0 || !h.All(Uri.IsHexDigit))
                return false;
            Func<int, int, double> channel = (i, n) => int.Parse(h.Substring(i, n), NumberStyles.HexNumber, Inv) / (n == 1 ? 15.0 : 255.0);
            switch (h.Length)
            {
                case 3: r = channel(0, 1); g = channel(1, 1); b = channel(2, 1); return true;
                case 4: a = channel(0, 1); r = channel(1, 1); g = channel(2, 1); b = channel(3, 1); return true;
                case 6: r = channel(0, 2); g = channel(2, 2); b = channel(4, 2); return true;
                case 8: a = channel(0, 2); r = channel(2, 2); g = channel(4, 2); b = channel(6, 2); return true;
                default: return false;
            }
        }

        static object MakeColor(Type target, double r, double g, double b, double a)
        {
            ConstructorInfo ctor = target.GetConstructor(new[] { typeof(double), typeof(double), typeof(double), typeof(double) });
            if (ctor != null)
                return ctor.Invoke(new object[] { r, g, b, a });
            MethodInfo fromRgba = target.GetMethod("FromRgba", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(double), typeof(double), typeof(double), typeof(double) }, null);
            if (fromRgba != null)
                return fromRgba.Invoke(null, new object[] { r, g, b, a });
            return Failed;
        }

        static object NamedFontSize(string t, Type elementType)
        {
            Type namedSize = XamlTypeResolver.FindType("Xamarin.Forms.NamedSize", null, null);
            if (namedSize != null && namedSize.IsEnum && Enum.GetNames(namedSize).Contains(t))
            {
                object ns = Enum.Parse(namedSize, t);
                Type device = XamlTypeResolver.FindType("Xamarin.Forms.Device", null, null);
                MethodInfo get = device?.GetMethod("GetNamedSize", BindingFlags.Public | BindingFlags.Static, null, new[] { namedSize, typeof(Type) }, null);
                if (get != null)
                {
                    try
                    {
                        object r = get.Invoke(null, new[] { ns, elementType ?? typeof(object) });
                        if (r is double d)
                            return d;
                    }
                    catch
                    {
                    }
                }
            }
            // Android's sizes in Xamarin.Forms.
            switch (t)
            {
                // These fixed values are used only when Device.GetNamedSize is not found, throws,
                // or returns something other than a double. In Xamarin.Forms the named sizes come
                // from the running platform and the element type, so they differ between devices.
                case "Default": return 14.0;
                case "Micro": return 10.0;
                case "Small": return 14.0;
                case "Medium": return 17.0;
                case "Large": return 22.0;
                case "Body": return 16.0;
                case "Header": return 96.0;
                case "Title": return 24.0;
                case "Subtitle": return 16.0;
                case "Caption": return 12.0;
                default: return Failed;
            }
        }

        // ---- generic helpers

        public static object StaticMember(Type target, string name)
        {
            if (string.IsNullOrEmpty(name))
                return Failed;
            const BindingFlags flags = BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy;
            FieldInfo f = target.GetField(name, flags);
            if (f != null && target.IsAssignableFrom(f.FieldType))
                return f.GetValue(null);
            PropertyInfo p = target.GetProperty(name, flags);
            if (p != null && p.GetIndexParameters().Length == 0 && target.IsAssignableFrom(p.PropertyType))
                return p.GetValue(null);
            return Failed;
        }

        public static MethodInfo FindOperator(Type onType, Type from, Type to)
        {
            foreach (MethodInfo m in onType.GetMethods(BindingFlags.Public | BindingFlags.Static))
            {
                if (m.Name != "op_Implicit" && m.Name != "op_Explicit")
                    continue;
                ParameterInfo[] p = m.GetParameters();
                if (p.Length == 1 && p[0].ParameterType.IsAssignableFrom(from) && to.IsAssignableFrom(m.ReturnType))
                    return m;
            }
            return null;
        }

        static object ConvertWithConverterAttribute(string s, MemberInfo member)
        {
            if (member == null)
                return Failed;
            object[] attrs;
            try
            {
                attrs = member.GetCustomAttributes(true);
            }
            catch
            {
                return Failed;
            }
            foreach (object attr in attrs)
            {
                Type at = attr.GetType();
                if (at.Name != "TypeConverterAttribute")
                    continue;
                string typeName = at.GetProperty("ConverterTypeName")?.GetValue(attr) as string;
                if (string.IsNullOrEmpty(typeName))
                    continue;
                Type convType = Type.GetType(typeName, false);
                if (convType == null)
                {
                    int comma = typeName.IndexOf(',');
                    string full = comma >= 0 ? typeName.Substring(0, comma).Trim() : typeName;
                    string asm = comma >= 0 ? typeName.Substring(comma + 1).Split(',')[0].Trim() : null;
                    convType = XamlTypeResolver.FindType(full, asm, (member as Type)?.Assembly ?? member.DeclaringType?.Assembly);
                }
                if (convType == null)
                    continue;
                try
                {
                    object conv = Activator.CreateInstance(convType);
                    MethodInfo m = convType.GetMethod("ConvertFromInvariantString", new[] { typeof(string) });
                    if (m != null)
                        return m.Invoke(conv, new object[] { s });
                    m = convType.GetMethod("ConvertFrom", new[] { typeof(CultureInfo), typeof(object) });
                    if (m != null)
                        return m.Invoke(conv, new object[] { Inv, s });
                    m = convType.GetMethod("ConvertFrom", new[] { typeof(object) });
                    if (m != null)
                        return m.Invoke(conv, new object[] { s });
                }
                catch (TargetInvocationException)
                {
                    return Failed;
                }
                catch (MissingMethodException)
                {
                    return Failed;
                }
            }
            return Failed;
        }

        /// <summary>Makes a list for a collection-typed property that has none yet (ItemsSource…).</summary>
        public static object NewCollectionFor(Type propertyType)
        {
            if (propertyType.IsArray)
                return null;
            if (!propertyType.IsInterface && !propertyType.IsAbstract && typeof(IEnumerable).IsAssignableFrom(propertyType) && propertyType != typeof(string))
            {
                try
                {
                    return Activator.CreateInstance(propertyType);
                }
                catch
                {
                    return null;
                }
            }
            if (propertyType.IsGenericType)
            {
                Type def = propertyType.GetGenericTypeDefinition();
                if (def == typeof(IList<>) || def == typeof(ICollection<>) || def == typeof(IEnumerable<>))
                    return Activator.CreateInstance(typeof(List<>).MakeGenericType(propertyType.GetGenericArguments()));
            }
            if (propertyType == typeof(IList) || propertyType == typeof(IEnumerable) || propertyType == typeof(ICollection))
                return new List<object>();
            return null;
        }

        static readonly Dictionary<string, string> s_namedColors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Transparent", "00FFFFFF" }, { "AliceBlue", "F0F8FF" }, { "AntiqueWhite", "FAEBD7" }, { "Aqua", "00FFFF" }, { "Aquamarine", "7FFFD4" },
            { "Azure", "F0FFFF" }, { "Beige", "F5F5DC" }, { "Bisque", "FFE4C4" }, { "Black", "000000" }, { "BlanchedAlmond", "FFEBCD" },
            { "Blue", "0000FF" }, { "BlueViolet", "8A2BE2" }, { "Brown", "A52A2A" }, { "BurlyWood", "DEB887" }, { "CadetBlue", "5F9EA0" },
            { "Chartreuse", "7FFF00" }, { "Chocolate", "D2691E" }, { "Coral", "FF7F50" }, { "CornflowerBlue", "6495ED" }, { "Cornsilk", "FFF8DC" },
            { "Crimson", "DC143C" }, { "Cyan", "00FFFF" }, { "DarkBlue", "00008B" }, { "DarkCyan", "008B8B" }, { "DarkGoldenrod", "B8860B" },
            { "DarkGray", "A9A9A9" }, { "DarkGreen", "006400" }, { "DarkKhaki", "BDB76B" }, { "DarkMagenta", "8B008B" }, { "DarkOliveGreen", "556B2F" },
            { "DarkOrange", "FF8C00" }, { "DarkOrchid", "9932CC" }, { "DarkRed", "8B0000" }, { "DarkSalmon", "E9967A" }, { "DarkSeaGreen", "8FBC8F" },
            { "DarkSlateBlue", "483D8B" }, { "DarkSlateGray", "2F4F4F" }, { "DarkTurquoise", "00CED1" }, { "DarkViolet", "9400D3" }, { "DeepPink", "FF1493" },
            { "DeepSkyBlue", "00BFFF" }, { "DimGray", "696969" }, { "DodgerBlue", "1E90FF" }, { "Firebrick", "B22222" }, { "FloralWhite", "FFFAF0" },
            { "ForestGreen", "228B22" }, { "Fuchsia", "FF00FF" }, { "Gainsboro", "DCDCDC" }, { "GhostWhite", "F8F8FF" }, { "Gold", "FFD700" },
            { "Goldenrod", "DAA520" }, { "Gray", "808080" }, { "Green", "008000" }, { "GreenYellow", "ADFF2F" }, { "Honeydew", "F0FFF0" },
            { "HotPink", "FF69B4" }, { "IndianRed", "CD5C5C" }, { "Indigo", "4B0082" }, { "Ivory", "FFFFF0" }, { "Khaki", "F0E68C" },
            { "Lavender", "E6E6FA" }, { "LavenderBlush", "FFF0F5" }, { "LawnGreen", "7CFC00" }, { "LemonChiffon", "FFFACD" }, { "LightBlue", "ADD8E6" },
            { "LightCoral", "F08080" }, { "LightCyan", "E0FFFF" }, { "LightGoldenrodYellow", "FAFAD2" }, { "LightGray", "D3D3D3" }, { "LightGreen", "90EE90" },
            { "LightPink", "FFB6C1" }, { "LightSalmon", "FFA07A" }, { "LightSeaGreen", "20B2AA" }, { "LightSkyBlue", "87CEFA" }, { "LightSlateGray", "778899" },
            { "LightSteelBlue", "B0C4DE" }, { "LightYellow", "FFFFE0" }, { "Lime", "00FF00" }, { "LimeGreen", "32CD32" }, { "Linen", "FAF0E6" },
            { "Magenta", "FF00FF" }, { "Maroon", "800000" }, { "MediumAquamarine", "66CDAA" }, { "MediumBlue", "0000CD" }, { "MediumOrchid", "BA55D3" },
            { "MediumPurple", "9370DB" }, { "MediumSeaGreen", "3CB371" }, { "MediumSlateBlue", "7B68EE" }, { "MediumSpringGreen", "00FA9A" }, { "MediumTurquoise", "48D1CC" },
            { "MediumVioletRed", "C71585" }, { "MidnightBlue", "191970" }, { "MintCream", "F5FFFA" }, { "MistyRose", "FFE4E1" }, { "Moccasin", "FFE4B5" },
            { "NavajoWhite", "FFDEAD" }, { "Navy", "000080" }, { "OldLace", "FDF5E6" }, { "Olive", "808000" }, { "OliveDrab", "6B8E23" },
            { "Orange", "FFA500" }, { "OrangeRed", "FF4500" }, { "Orchid", "DA70D6" }, { "PaleGoldenrod", "EEE8AA" }, { "PaleGreen", "98FB98" },
            { "PaleTurquoise", "AFEEEE" }, { "PaleVioletRed", "DB7093" }, { "PapayaWhip", "FFEFD5" }, { "PeachPuff", "FFDAB9" }, { "Peru", "CD853F" },
            { "Pink", "FFC0CB" }, { "Plum", "DDA0DD" }, { "PowderBlue", "B0E0E6" }, { "Purple", "800080" }, { "Red", "FF0000" },
            { "RosyBrown", "BC8F8F" }, { "RoyalBlue", "4169E1" }, { "SaddleBrown", "8B4513" }, { "Salmon", "FA8072" }, { "SandyBrown", "F4A460" },
            { "SeaGreen", "2E8B57" }, { "SeaShell", "FFF5EE" }, { "Sienna", "A0522D" }, { "Silver", "C0C0C0" }, { "SkyBlue", "87CEEB" },
            { "SlateBlue", "6A5ACD" }, { "SlateGray", "708090" }, { "Snow", "FFFAFA" }, { "SpringGreen", "00FF7F" }, { "SteelBlue", "4682B4" },
            { "Tan", "D2B48C" }, { "Teal", "008080" }, { "Thistle", "D8BFD8" }, { "Tomato", "FF6347" }, { "Turquoise", "40E0D0" },
            { "Violet", "EE82EE" }, { "Wheat", "F5DEB3" }, { "White", "FFFFFF" }, { "WhiteSmoke", "F5F5F5" }, { "Yellow", "FFFF00" },
            { "YellowGreen", "9ACD32" },
        };
    }
}
