// Stands in for Xamarin.Forms' bindings: Binding with dotted and indexed paths, Source, modes, converters, StringFormat, FallbackValue/TargetNullValue, change tracking along the path.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, CultureInfo culture);
        object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
    }

    public abstract class BindingBase
    {
        BindingMode m_Mode = BindingMode.Default;

        internal BindingBase()
        {
        }

        public BindingMode Mode
        {
            get { return m_Mode; }
            set { m_Mode = value; }
        }

        public string StringFormat { get; set; }
        public object TargetNullValue { get; set; }
        public object FallbackValue { get; set; }

        internal BindingMode GetRealizedMode(BindableProperty property)
        {
            return Mode != BindingMode.Default ? Mode : property.DefaultBindingMode;
        }

        internal virtual object GetSourceValue(object value, Type targetPropertyType)
        {
            if (value == null && TargetNullValue != null)
                return TargetNullValue;
            if (StringFormat != null)
                return string.Format(StringFormat, value);
            return value;
        }

        internal virtual object GetTargetValue(object value, Type sourcePropertyType) => value;

        internal abstract BindingExpression CreateExpression(BindableObject target, BindableProperty property);

        /// <summary>
        /// Both collection synchronization calls do nothing in this stub; Xamarin.Forms records the
        /// context and callback of EnableCollectionSynchronization and uses them when it reads the
        /// collection.
        /// </summary>
        public static void DisableCollectionSynchronization(IEnumerable collection)
        {
        }

        public static void EnableCollectionSynchronization(IEnumerable collection, object context, CollectionSynchronizationCallback callback)
        {
        }
    }

    public delegate void CollectionSynchronizationCallback(IEnumerable collection, object context, Action accessMethod, bool writeAccess);

    public sealed class Binding : BindingBase
    {
        public const string SelfPath = ".";

        public Binding()
        {
        }

        public Binding(string path, BindingMode mode = BindingMode.Default, IValueConverter converter = null, object converterParameter = null, string stringFormat = null, object source = null)
        {
            if (path == null)
                throw new ArgumentNullException(nameof(path));
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentException("path cannot be an empty string", nameof(path));
            Path = path;
            Converter = converter;
            ConverterParameter = converterParameter;
            Mode = mode;
            StringFormat = stringFormat;
            Source = source;
        }

        public string Path { get; set; } = SelfPath;
        public IValueConverter Converter { get; set; }
        public object ConverterParameter { get; set; }
        public object Source { get; set; }
        /// <summary>
        /// Stored but never read in this stub, while Xamarin.Forms updates the source when the
        /// target raises the event of this name.
        /// </summary>
        public string UpdateSourceEventName { get; set; }

        internal override object GetSourceValue(object value, Type targetPropertyType)
        {
            if (Converter != null)
                value = Converter.Convert(value, targetPropertyType, ConverterParameter, CultureInfo.CurrentUICulture);
            return base.GetSourceValue(value, targetPropertyType);
        }

        internal override object GetTargetValue(object value, Type sourcePropertyType)
        {
            if (Converter != null)
                value = Converter.ConvertBack(value, sourcePropertyType, ConverterParameter, CultureInfo.CurrentUICulture);
            return base.GetTargetValue(value, sourcePropertyType);
        }

        internal override BindingExpression CreateExpression(BindableObject target, BindableProperty property)
        {
            return new BindingExpression(this, target, property);
        }
    }

    // One applied binding: a target property, a path from the source, the subscriptions along it.
    internal sealed class BindingExpression
    {
        static readonly Type[] s_decimalTypes = { typeof(float), typeof(decimal), typeof(double) };

        sealed class PathPart
        {
            public string Name;            // property name, or the indexer argument text
            public bool IsIndexer;
            public string IndexerName;     // set when resolved (Item, or the DefaultMember)
        }

        readonly Binding m_Binding;
        readonly BindableObject m_Target;
        readonly BindableProperty m_Property;
        readonly List<PathPart> m_Parts = new List<PathPart>();
        readonly List<WeakPropertyChangedProxy> m_Subscriptions = new List<WeakPropertyChangedProxy>();
        object m_Context;
        bool m_Applied;

        public BindingExpression(Binding binding, BindableObject target, BindableProperty property)
        {
            m_Binding = binding;
            m_Target = target;
            m_Property = property;
            ParsePath(binding.Path);
        }

        public bool HasOwnSource => m_Binding.Source != null;

        public void Apply(object context)
        {
            m_Context = context;
            m_Applied = true;
            ApplyCore(fromTarget: false);
        }

        public void ApplyToSource()
        {
            if (m_Applied)
                ApplyCore(fromTarget: true);
        }

        public void Unapply()
        {
            m_Applied = false;
            Unsubscribe();
        }

        void ParsePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return;
            path = path.Trim();
            if (path == Binding.SelfPath)
                return;
            foreach (string rawPart in path.Split('.'))
            {
                string part = rawPart.Trim();
                if (part.Length == 0)
                    continue;
                int open = part.IndexOf('[');
                string name = open == -1 ? part : part.Substring(0, open);
                if (name.Length > 0)
                    m_Parts.Add(new PathPart { Name = name });
                while (open != -1)
                {
                    int close = part.IndexOf(']', open);
                    if (close == -1)
                        throw new FormatException($"Indexer did not contain closing bracket in path {path}");
                    m_Parts.Add(new PathPart { Name = part.Substring(open + 1, close - open - 1).Trim(), IsIndexer = true });
                    open = part.IndexOf('[', close);
                }
            }
        }

        void ApplyCore(bool fromTarget)
        {
            BindingMode mode = m_Binding.GetRealizedMode(m_Property);
            if ((mode == BindingMode.OneWay || mode == BindingMode.OneTime) && fromTarget)
                return;
            bool needsGetter = (mode == BindingMode.TwoWay && !fromTarget) || mode == BindingMode.OneWay || mode == BindingMode.OneTime;
            bool needsSetter = !needsGetter && ((mode == BindingMode.TwoWay && fromTarget) || mode == BindingMode.OneWayToSource);
            bool track = mode == BindingMode.OneWay || mode == BindingMode.TwoWay;

            Unsubscribe();
            object source = m_Binding.Source ?? m_Context;
            object current = source;
            bool resolved = true;
            // Walks to the object holding the last part, listening on each object for the part read from it.
            for (int i = 0; i < m_Parts.Count - 1; i++)
            {
                if (current == null)
                {
                    resolved = false;
                    break;
                }
                if (track && current is INotifyPropertyChanged inpc)
                    Subscribe(inpc, m_Parts[i]);
                if (!TryGetPart(current, m_Parts[i], out current))
                {
                    resolved = false;
                    break;
                }
            }
            PathPart last = m_Parts.Count > 0 ? m_Parts[m_Parts.Count - 1] : null;
            if (resolved && last != null && current != null && track && current is INotifyPropertyChanged lastInpc)
                Subscribe(lastInpc, last);

            if (needsGetter)
            {
                object value;
                if (resolved && last == null)
                    value = m_Binding.GetSourceValue(current, m_Property.ReturnType);
                else if (resolved && current != null && TryGetPart(current, last, out value))
                    value = m_Binding.GetSourceValue(value, m_Property.ReturnType);
                else
                    value = m_Binding.FallbackValue ?? m_Property.GetDefaultValue(m_Target);
                if (!TryConvert(ref value, m_Property.ReturnType, toTarget: true))
                {
                    Log.Warning("Binding", $"{value} can not be converted to type '{m_Property.ReturnType}'");
                    return;
                }
                m_Target.SetValueFromBinding(m_Property, value);
            }
            else if (needsSetter && resolved && last != null && current != null)
            {
                if (!TryGetSetter(current, last, out Type setterType, out Action<object> setter))
                {
                    Log.Warning("Binding", $"'{last.Name}' property not found on '{current}', target property: '{m_Target.GetType()}.{m_Property.PropertyName}'");
                    return;
                }
                object value = m_Binding.GetTargetValue(m_Target.GetValue(m_Property), setterType);
                if (!TryConvert(ref value, setterType, toTarget: false))
                {
                    Log.Warning("Binding", $"{value} can not be converted to type '{setterType}'");
                    return;
                }
                setter(value);
            }
        }

        bool TryConvert(ref object value, Type convertTo, bool toTarget)
        {
            if (value == null)
                return true;
            if ((toTarget && m_Property.TryConvert(ref value)) || (!toTarget && convertTo.IsInstanceOfType(value)))
                return true;
            object original = value;
            try
            {
                Type underlying = Nullable.GetUnderlyingType(convertTo) ?? convertTo;
                string text = value as string ?? string.Empty;
                // Xamarin.Forms leaves "1." and "-0" typed in an entry unconverted (the user is still typing).
                if (text.EndsWith(".", StringComparison.Ordinal) && s_decimalTypes.Contains(underlying))
                    throw new FormatException();
                if (text == "-0" && s_decimalTypes.Contains(underlying))
                    throw new FormatException();
                if (underlying.IsEnum && value is string enumText)
                    value = Enum.Parse(underlying, enumText);
                else
                    value = System.Convert.ChangeType(value, underlying, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception ex) when (ex is InvalidCastException || ex is FormatException || ex is OverflowException || ex is ArgumentException)
            {
                value = original;
                return false;
            }
        }

        void Subscribe(INotifyPropertyChanged source, PathPart part)
        {
            m_Subscriptions.Add(new WeakPropertyChangedProxy(source, this, part.IsIndexer ? null : part.Name, part.IsIndexer ? part : null));
        }

        void Unsubscribe()
        {
            foreach (WeakPropertyChangedProxy proxy in m_Subscriptions)
                proxy.Unsubscribe();
            m_Subscriptions.Clear();
        }

        // Called by a source on the path when one of its properties changes.
        void OnSourceChanged(string changedName, object listenedPart)
        {
            if (!m_Applied)
                return;
            if (!string.IsNullOrEmpty(changedName) && listenedPart is PathPart part)
            {
                string indexerName = part.IndexerName ?? "Item";
                if (changedName.Contains("["))
                {
                    if (changedName != indexerName + "[" + part.Name + "]" && changedName != indexerName + "[]")
                        return;
                }
                else if (changedName != indexerName)
                    return;
            }
            if (Device.IsInvokeRequired)
                Device.BeginInvokeOnMainThread(() =>
                {
                    if (m_Applied)
                        ApplyCore(fromTarget: false);
                });
            else
                ApplyCore(fromTarget: false);
        }

        // Reading one step of the path.
        static bool TryGetPart(object current, PathPart part, out object value)
        {
            value = null;
            if (current == null)
                return false;
            Type type = current.GetType();
            if (!part.IsIndexer)
            {
                PropertyInfo property = FindProperty(type, part.Name);
                if (property == null || property.GetMethod == null || !property.GetMethod.IsPublic)
                    return false;
                try
                {
                    value = property.GetValue(current);
                }
                catch (TargetInvocationException ex) when (ex.InnerException != null)
                {
                    Log.Warning("Binding", $"reading {type.Name}.{part.Name} threw {ex.InnerException.GetType().Name}: {ex.InnerException.Message}");
                    return false;
                }
                return true;
            }
            if (current is Array array)
            {
                if (!int.TryParse(part.Name, NumberStyles.Integer, CultureInfo.InvariantCulture, out int index) || index < 0 || index >= array.Length)
                    return false;
                value = array.GetValue(index);
                return true;
            }
            if (!FindIndexer(type, part, out PropertyInfo indexer, out object argument))
                return false;
            try
            {
                value = indexer.GetValue(current, new[] { argument });
                return true;
            }
            catch (TargetInvocationException)
            {
                return false;
            }
        }

        static bool TryGetSetter(object current, PathPart part, out Type setterType, out Action<object> setter)
        {
            setterType = null;
            setter = null;
            Type type = current.GetType();
            if (!part.IsIndexer)
            {
                PropertyInfo property = FindProperty(type, part.Name);
                if (property == null || property.SetMethod == null || !property.SetMethod.IsPublic)
                    return false;
                setterType = property.PropertyType;
                setter = v => property.SetValue(current, v);
                return true;
            }
            if (current is Array array)
            {
                if (!int.TryParse(part.Name, NumberStyles.Integer, CultureInfo.InvariantCulture, out int index))
                    return false;
                setterType = type.GetElementType();
                setter = v => array.SetValue(v, index);
                return true;
            }
            if (!FindIndexer(type, part, out PropertyInfo indexer, out object argument) || indexer.SetMethod == null)
                return false;
            setterType = indexer.PropertyType;
            setter = v => indexer.SetValue(current, v, new[] { argument });
            return true;
        }

        static PropertyInfo FindProperty(Type type, string name)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                PropertyInfo property = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (property != null && property.GetIndexParameters().Length == 0)
                    return property;
            }
            if (type.IsInterface)
            {
                foreach (Type i in type.GetInterfaces())
                {
                    PropertyInfo property = i.GetProperty(name);
                    if (property != null)
                        return property;
                }
            }
            return null;
        }

        static bool FindIndexer(Type type, PathPart part, out PropertyInfo indexer, out object argument)
        {
            indexer = null;
            argument = null;
            var defaultMember = type.GetCustomAttributes(typeof(DefaultMemberAttribute), true).OfType<DefaultMemberAttribute>().FirstOrDefault();
            string indexerName = defaultMember != null ? defaultMember.MemberName : "Item";
            part.IndexerName = indexerName;

            var candidates = new List<PropertyInfo>();
            for (Type t = type; t != null; t = t.BaseType)
                candidates.AddRange(t.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly).Where(p => p.Name == indexerName && p.GetIndexParameters().Length == 1));
            foreach (Type i in type.GetInterfaces())
                candidates.AddRange(i.GetProperties().Where(p => p.Name == "Item" && p.GetIndexParameters().Length == 1));

            bool isInt = int.TryParse(part.Name, NumberStyles.Integer, CultureInfo.InvariantCulture, out int intValue);
            if (isInt)
            {
                indexer = candidates.FirstOrDefault(p => p.GetIndexParameters()[0].ParameterType == typeof(int));
                if (indexer != null)
                {
                    argument = intValue;
                    return true;
                }
            }
            indexer = candidates.FirstOrDefault(p => p.GetIndexParameters()[0].ParameterType == typeof(string));
            if (indexer != null)
            {
                argument = part.Name;
                return true;
            }
            indexer = candidates.FirstOrDefault(p => p.GetIndexParameters()[0].ParameterType == typeof(object));
            if (indexer != null)
            {
                argument = part.Name;
                return true;
            }
            foreach (PropertyInfo candidate in candidates)
            {
                Type parameterType = candidate.GetIndexParameters()[0].ParameterType;
                try
                {
                    argument = parameterType.IsEnum ? Enum.Parse(parameterType, part.Name) : System.Convert.ChangeType(part.Name, parameterType, CultureInfo.InvariantCulture);
                    indexer = candidate;
                    return true;
                }
                catch (Exception)
                {
                }
            }
            return false;
        }

        // Listens to a source without keeping the binding (and so its target) alive.
        sealed class WeakPropertyChangedProxy
        {
            readonly WeakReference<BindingExpression> m_Expression;
            readonly INotifyPropertyChanged m_Source;
            readonly string m_Name;
            readonly PathPart m_IndexerPart;

            public WeakPropertyChangedProxy(INotifyPropertyChanged source, BindingExpression expression, string name, PathPart indexerPart)
            {
                m_Source = source;
                m_Expression = new WeakReference<BindingExpression>(expression);
                m_Name = name;
                m_IndexerPart = indexerPart;
                source.PropertyChanged += OnPropertyChanged;
            }

            public void Unsubscribe()
            {
                m_Source.PropertyChanged -= OnPropertyChanged;
            }

            void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
            {
                if (!m_Expression.TryGetTarget(out BindingExpression expression))
                {
                    Unsubscribe();
                    return;
                }
                string changed = e?.PropertyName;
                if (m_IndexerPart == null && !string.IsNullOrEmpty(changed) && changed != m_Name)
                    return;
                expression.OnSourceChanged(changed, m_IndexerPart);
            }
        }
    }
}
