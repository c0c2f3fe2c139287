// Stands in for Xamarin.Forms' BindableObject and BindableProperty: property storage with defaults, coercion, validation, change callbacks and bindings.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    public enum BindingMode
    {
        Default,
        TwoWay,
        OneWay,
        OneWayToSource,
        OneTime,
    }

    public sealed class BindableProperty
    {
        public delegate void BindingPropertyChangedDelegate(BindableObject bindable, object oldValue, object newValue);
        public delegate void BindingPropertyChangingDelegate(BindableObject bindable, object oldValue, object newValue);
        public delegate object CoerceValueDelegate(BindableObject bindable, object value);
        public delegate object CreateDefaultValueDelegate(BindableObject bindable);
        public delegate bool ValidateValueDelegate(BindableObject bindable, object value);

        public static readonly object UnsetValue = new object();

        // Conversions allowed between primitive types (as in Xamarin.Forms: no arbitrary IConvertible).
        static readonly Dictionary<Type, Type[]> s_simpleConvertTypes = new Dictionary<Type, Type[]>
        {
            { typeof(sbyte), new[] { typeof(string), typeof(short), typeof(int), typeof(long), typeof(float), typeof(double), typeof(decimal) } },
            { typeof(byte), new[] { typeof(string), typeof(short), typeof(ushort), typeof(int), typeof(uint), typeof(ulong), typeof(float), typeof(double), typeof(decimal) } },
            { typeof(short), new[] { typeof(string), typeof(int), typeof(long), typeof(float), typeof(double), typeof(decimal) } },
            { typeof(ushort), new[] { typeof(string), typeof(int), typeof(uint), typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(decimal) } },
            { typeof(int), new[] { typeof(string), typeof(long), typeof(float), typeof(double), typeof(decimal) } },
            { typeof(uint), new[] { typeof(string), typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(decimal) } },
            { typeof(long), new[] { typeof(string), typeof(float), typeof(double), typeof(decimal) } },
            { typeof(char), new[] { typeof(string), typeof(ushort), typeof(int), typeof(uint), typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(decimal) } },
            { typeof(float), new[] { typeof(string), typeof(double) } },
            { typeof(ulong), new[] { typeof(string), typeof(float), typeof(double), typeof(decimal) } },
        };

        BindableProperty(string propertyName, Type returnType, Type declaringType, object defaultValue, BindingMode defaultBindingMode,
            ValidateValueDelegate validateValue, BindingPropertyChangedDelegate propertyChanged, BindingPropertyChangingDelegate propertyChanging,
            CoerceValueDelegate coerceValue, CreateDefaultValueDelegate defaultValueCreator, bool isReadOnly)
        {
            if (propertyName == null)
                throw new ArgumentNullException(nameof(propertyName));
            if (returnType == null)
                throw new ArgumentNullException(nameof(returnType));
            if (declaringType == null)
                throw new ArgumentNullException(nameof(declaringType));
            // Only Default is mapped to OneWay, as in Xamarin.Forms; a value outside BindingMode
            // is accepted here, where Xamarin.Forms throws an ArgumentException for an invalid
            // binding mode.
            if (defaultBindingMode == BindingMode.Default)
                defaultBindingMode = BindingMode.OneWay;

            PropertyName = propertyName;
            ReturnType = returnType;
            DeclaringType = declaringType;
            DefaultBindingMode = defaultBindingMode;
            ValidateValue = validateValue;
            PropertyChanged = propertyChanged;
            PropertyChanging = propertyChanging;
            CoerceValue = coerceValue;
            DefaultValueCreator = defaultValueCreator;
            IsReadOnly = isReadOnly;

            if (defaultValue == null && returnType.IsValueType && Nullable.GetUnderlyingType(returnType) == null)
                defaultValue = Activator.CreateInstance(returnType);
            if (defaultValue != null && !returnType.IsInstanceOfType(defaultValue))
            {
                // Xamarin.Forms refuses a default of another type; convert when that is lossless (int for double…).
                object converted = defaultValue;
                if (!TryConvertTo(ref converted, returnType))
                    throw new ArgumentException($"Default value did not match return type. Property: {returnType} {declaringType.Name}.{propertyName} Default value type: {defaultValue.GetType().Name}", nameof(defaultValue));
                defaultValue = converted;
            }
            DefaultValue = defaultValue;
        }

        public Type DeclaringType { get; }
        public BindingMode DefaultBindingMode { get; }
        public object DefaultValue { get; }
        public bool IsReadOnly { get; }
        public string PropertyName { get; }
        public Type ReturnType { get; }

        internal BindingPropertyChangedDelegate PropertyChanged { get; }
        internal BindingPropertyChangingDelegate PropertyChanging { get; }
        internal CoerceValueDelegate CoerceValue { get; }
        internal ValidateValueDelegate ValidateValue { get; }
        internal CreateDefaultValueDelegate DefaultValueCreator { get; }
        internal BindablePropertyKey Key { get; set; }

        public static BindableProperty Create(string propertyName, Type returnType, Type declaringType, object defaultValue = null, BindingMode defaultBindingMode = BindingMode.OneWay,
            ValidateValueDelegate validateValue = null, BindingPropertyChangedDelegate propertyChanged = null, BindingPropertyChangingDelegate propertyChanging = null,
            CoerceValueDelegate coerceValue = null, CreateDefaultValueDelegate defaultValueCreator = null)
        {
            return new BindableProperty(propertyName, returnType, declaringType, defaultValue, defaultBindingMode, validateValue, propertyChanged, propertyChanging, coerceValue, defaultValueCreator, false);
        }

        public static BindableProperty CreateAttached(string propertyName, Type returnType, Type declaringType, object defaultValue, BindingMode defaultBindingMode = BindingMode.OneWay,
            ValidateValueDelegate validateValue = null, BindingPropertyChangedDelegate propertyChanged = null, BindingPropertyChangingDelegate propertyChanging = null,
            CoerceValueDelegate coerceValue = null, CreateDefaultValueDelegate defaultValueCreator = null)
        {
            return new BindableProperty(propertyName, returnType, declaringType, defaultValue, defaultBindingMode, validateValue, propertyChanged, propertyChanging, coerceValue, defaultValueCreator, false);
        }

        public static BindablePropertyKey CreateReadOnly(string propertyName, Type returnType, Type declaringType, object defaultValue, BindingMode defaultBindingMode = BindingMode.OneWayToSource,
            ValidateValueDelegate validateValue = null, BindingPropertyChangedDelegate propertyChanged = null, BindingPropertyChangingDelegate propertyChanging = null,
            CoerceValueDelegate coerceValue = null, CreateDefaultValueDelegate defaultValueCreator = null)
        {
            var property = new BindableProperty(propertyName, returnType, declaringType, defaultValue, defaultBindingMode, validateValue, propertyChanged, propertyChanging, coerceValue, defaultValueCreator, true);
            var key = new BindablePropertyKey(property);
            property.Key = key;
            return key;
        }

        public static BindablePropertyKey CreateAttachedReadOnly(string propertyName, Type returnType, Type declaringType, object defaultValue, BindingMode defaultBindingMode = BindingMode.OneWayToSource,
            ValidateValueDelegate validateValue = null, BindingPropertyChangedDelegate propertyChanged = null, BindingPropertyChangingDelegate propertyChanging = null,
            CoerceValueDelegate coerceValue = null, CreateDefaultValueDelegate defaultValueCreator = null)
        {
            return CreateReadOnly(propertyName, returnType, declaringType, defaultValue, defaultBindingMode, validateValue, propertyChanged, propertyChanging, coerceValue, defaultValueCreator);
        }

        internal object GetDefaultValue(BindableObject bindable)
        {
            if (DefaultValueCreator != null)
                return DefaultValueCreator(bindable);
            return DefaultValue;
        }

        // Converts a value to the property's type the way Xamarin.Forms does (primitive widening, type converters from strings, implicit operators).
        internal bool TryConvert(ref object value) => TryConvertTo(ref value, ReturnType);

        internal static bool TryConvertTo(ref object value, Type type)
        {
            if (value == null)
                return !type.IsValueType || Nullable.GetUnderlyingType(type) != null;
            Type valueType = value.GetType();
            if (type.IsAssignableFrom(valueType))
                return true;
            Type target = Nullable.GetUnderlyingType(type) ?? type;
            if (target.IsAssignableFrom(valueType))
                return true;

            if (s_simpleConvertTypes.TryGetValue(valueType, out Type[] convertibleTo) && Array.IndexOf(convertibleTo, target) != -1)
            {
                value = Convert.ChangeType(value, target);
                return true;
            }
            if (value is string text && (target == typeof(Uri) || target == typeof(Color)))
            {
                // Xamarin.Forms converts strings set to Uri and Color properties (its KnownTypeConverters).
                TypeConverter converter = TypeConversionHelper.GetConverter(target);
                if (target == typeof(Uri))
                    converter = new UriTypeConverter();
                if (converter != null)
                {
                    try
                    {
                        value = converter.ConvertFromInvariantString(text);
                        return true;
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                }
            }
            MethodInfo cast = TypeConversionHelper.GetImplicitConversionOperator(target, valueType, target)
                ?? TypeConversionHelper.GetImplicitConversionOperator(valueType, valueType, target);
            if (cast == null)
                return false;
            value = cast.Invoke(null, new[] { value });
            return true;
        }

        public override string ToString() => $"{DeclaringType.Name}.{PropertyName}";
    }

    public sealed class BindablePropertyKey
    {
        internal BindablePropertyKey(BindableProperty property)
        {
            BindableProperty = property ?? throw new ArgumentNullException(nameof(property));
        }

        public BindableProperty BindableProperty { get; }
    }

    public abstract class BindableObject : INotifyPropertyChanged
    {
        public static readonly BindableProperty BindingContextProperty = BindableProperty.Create(nameof(BindingContext), typeof(object), typeof(BindableObject), default(object),
            BindingMode.OneWay, propertyChanged: BindingContextPropertyChanged);

        internal sealed class PropertyContext
        {
            public BindableProperty Property;
            public object Value;
            public bool IsDefault = true;
            public bool IsManuallySet;
            public bool IsApplyingToSource;
            public BindingBase Binding;
            public BindingExpression Expression;
        }

        readonly Dictionary<BindableProperty, PropertyContext> m_Properties = new Dictionary<BindableProperty, PropertyContext>();
        bool m_HasInheritedContext;
        object m_InheritedContext;

        public event PropertyChangedEventHandler PropertyChanged;
        public event PropertyChangingEventHandler PropertyChanging;
        public event EventHandler BindingContextChanged;

        public object BindingContext
        {
            // Because of the flag, an inherited null context hides the object's own BindingContext
            // value; Xamarin.Forms instead falls back to the object's own value whenever the
            // inherited context is null.
            get { return m_HasInheritedContext ? m_InheritedContext : GetValue(BindingContextProperty); }
            set { SetValue(BindingContextProperty, value); }
        }

        public object GetValue(BindableProperty property)
        {
            if (property == null)
                throw new ArgumentNullException(nameof(property));
            if (m_Properties.TryGetValue(property, out PropertyContext context))
                return context.Value;
            if (property.DefaultValueCreator != null)
            {
                context = CreateContext(property);
                return context.Value;
            }
            return property.DefaultValue;
        }

        public void SetValue(BindableProperty property, object value)
        {
            if (property == null)
                throw new ArgumentNullException(nameof(property));
            if (property.IsReadOnly)
                throw new InvalidOperationException($"The BindableProperty \"{property.PropertyName}\" is readonly.");
            SetValueCore(property, value, manual: true, fromBinding: false);
        }

        public void SetValue(BindablePropertyKey propertyKey, object value)
        {
            if (propertyKey == null)
                throw new ArgumentNullException(nameof(propertyKey));
            SetValueCore(propertyKey.BindableProperty, value, manual: true, fromBinding: false);
        }

        public void ClearValue(BindableProperty property)
        {
            if (property == null)
                throw new ArgumentNullException(nameof(property));
            if (property.IsReadOnly)
                throw new InvalidOperationException($"The BindableProperty \"{property.PropertyName}\" is readonly.");
            ClearValueCore(property);
        }

        public void ClearValue(BindablePropertyKey propertyKey)
        {
            if (propertyKey == null)
                throw new ArgumentNullException(nameof(propertyKey));
            ClearValueCore(propertyKey.BindableProperty);
        }

        public bool IsSet(BindableProperty targetProperty)
        {
            return m_Properties.TryGetValue(targetProperty, out PropertyContext context) && !context.IsDefault;
        }

        public void CoerceValue(BindableProperty property)
        {
            if (property.CoerceValue == null)
                return;
            SetValueCore(property, GetValue(property), manual: false, fromBinding: true);
        }

        public void SetBinding(BindableProperty targetProperty, BindingBase binding)
        {
            if (targetProperty == null)
                throw new ArgumentNullException(nameof(targetProperty));
            if (binding == null)
                throw new ArgumentNullException(nameof(binding));
            PropertyContext context = GetOrCreateContext(targetProperty);
            if (context.Expression != null)
                context.Expression.Unapply();
            context.Binding = binding;
            context.Expression = binding.CreateExpression(this, targetProperty);
            object source = targetProperty == BindingContextProperty ? (m_HasInheritedContext ? m_InheritedContext : null) : BindingContext;
            context.Expression.Apply(source);
        }

        public void RemoveBinding(BindableProperty property)
        {
            if (property == null)
                throw new ArgumentNullException(nameof(property));
            if (m_Properties.TryGetValue(property, out PropertyContext context) && context.Expression != null)
            {
                context.Expression.Unapply();
                context.Expression = null;
                context.Binding = null;
            }
        }

        public BindingBase GetBinding(BindableProperty property)
        {
            return m_Properties.TryGetValue(property, out PropertyContext context) ? context.Binding : null;
        }

        public static void SetInheritedBindingContext(BindableObject bindable, object value)
        {
            if (bindable == null)
                return;
            bindable.m_Properties.TryGetValue(BindingContextProperty, out PropertyContext context);
            if (context != null && context.IsManuallySet && context.Expression == null)
                return;
            object oldContext = bindable.BindingContext;
            if (context != null && context.Expression != null)
            {
                // A bound BindingContext takes its source from the inherited context.
                bindable.m_HasInheritedContext = false;
                bindable.m_InheritedContext = null;
                context.Expression.Apply(value);
                return;
            }
            bindable.m_HasInheritedContext = true;
            bindable.m_InheritedContext = value;
            if (!ReferenceEquals(oldContext, value))
            {
                bindable.ApplyBindings(fromBindingContextChanged: true);
                bindable.OnBindingContextChanged();
            }
        }

        protected void ApplyBindings() => ApplyBindings(fromBindingContextChanged: false);

        protected virtual void OnBindingContextChanged()
        {
            BindingContextChanged?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected virtual void OnPropertyChanging([CallerMemberName] string propertyName = null)
        {
            PropertyChanging?.Invoke(this, new PropertyChangingEventArgs(propertyName));
        }

        protected void UnapplyBindings()
        {
            foreach (PropertyContext context in m_Properties.Values.ToList())
                context.Expression?.Unapply();
        }

        // Every binding whose source is the BindingContext reads it again.
        internal void ApplyBindings(bool fromBindingContextChanged)
        {
            object bindingContext = BindingContext;
            foreach (PropertyContext context in m_Properties.Values.ToList())
            {
                // The binding on BindingContext itself is skipped on every call, including the
                // protected ApplyBindings(); Xamarin.Forms skips it only when it reapplies
                // bindings after a BindingContext change.
                if (context.Expression == null || context.Property == BindingContextProperty)
                    continue;
                if (fromBindingContextChanged && context.Expression.HasOwnSource)
                    continue;
                context.Expression.Apply(bindingContext);
            }
        }

        internal bool HasBinding(BindableProperty property) => m_Properties.TryGetValue(property, out PropertyContext context) && context.Expression != null;

        internal void SetValueFromBinding(BindableProperty property, object value) => SetValueCore(property, value, manual: false, fromBinding: true);

        /// <summary>
        /// Nothing guards against reentry, so setting the same property from one of its change
        /// callbacks runs at once, nested in this call; Xamarin.Forms queues such a set until the
        /// running one has finished.
        /// </summary>
        internal void SetValueCore(BindableProperty property, object value, bool manual, bool fromBinding, bool raiseOnEqual = false)
        {
            if (value == BindableProperty.UnsetValue)
            {
                ClearValueCore(property);
                return;
            }
            if (!property.TryConvert(ref value))
            {
                Log.Warning("SetValue", $"Can not convert {value} to type '{property.ReturnType}'");
                return;
            }
            if (property.ValidateValue != null && !property.ValidateValue(this, value))
                throw new ArgumentException($"Value is an invalid value for {property.PropertyName}", nameof(value));
            if (property.CoerceValue != null)
                value = property.CoerceValue(this, value);

            PropertyContext context = GetOrCreateContext(property);
            object original = context.Value;
            if (property == BindingContextProperty)
            {
                // The value replaced is the context in effect, inherited or not.
                original = BindingContext;
                if (manual || context.Expression != null)
                {
                    m_HasInheritedContext = false;
                    m_InheritedContext = null;
                }
            }
            if (manual)
                context.IsManuallySet = true;
            if (!fromBinding && context.Expression != null)
            {
                BindingMode mode = context.Binding.GetRealizedMode(property);
                if (mode == BindingMode.OneWay || mode == BindingMode.OneTime)
                {
                    // A value set by hand replaces a one-way binding, as in Xamarin.Forms.
                    context.Expression.Unapply();
                    context.Expression = null;
                    context.Binding = null;
                }
            }

            // Equals is used for BindingContext too, whereas Xamarin.Forms compares BindingContext
            // by reference, so there a distinct but equal context still raises change events and
            // reapplies bindings, while here it counts as unchanged.
            bool same = Equals(original, value);
            context.IsDefault = false;
            if (same && !raiseOnEqual)
            {
                // An equal value still replaces the stored instance, so GetValue returns the new
                // object afterwards; Xamarin.Forms keeps the old instance when the two are equal.
                context.Value = value;
                return;
            }

            OnPropertyChanging(property.PropertyName);
            property.PropertyChanging?.Invoke(this, original, value);

            context.Value = value;

            if (context.Expression != null && !context.IsApplyingToSource)
            {
                BindingMode mode = context.Binding.GetRealizedMode(property);
                if (mode == BindingMode.TwoWay || mode == BindingMode.OneWayToSource)
                {
                    context.IsApplyingToSource = true;
                    try
                    {
                        context.Expression.ApplyToSource();
                    }
                    finally
                    {
                        context.IsApplyingToSource = false;
                    }
                }
            }

            OnPropertyChanged(property.PropertyName);
            property.PropertyChanged?.Invoke(this, original, value);
        }

        void ClearValueCore(BindableProperty property)
        {
            if (!m_Properties.TryGetValue(property, out PropertyContext context))
                return;
            object original = context.Value;
            object newValue = property.GetDefaultValue(this);
            bool same = Equals(original, newValue);
            if (!same)
            {
                OnPropertyChanging(property.PropertyName);
                property.PropertyChanging?.Invoke(this, original, newValue);
            }
            context.Value = newValue;
            context.IsDefault = true;
            context.IsManuallySet = false;
            if (!same)
            {
                OnPropertyChanged(property.PropertyName);
                property.PropertyChanged?.Invoke(this, original, newValue);
            }
        }

        PropertyContext GetOrCreateContext(BindableProperty property)
        {
            if (m_Properties.TryGetValue(property, out PropertyContext context))
                return context;
            return CreateContext(property);
        }

        PropertyContext CreateContext(BindableProperty property)
        {
            var context = new PropertyContext { Property = property, Value = property.GetDefaultValue(this) };
            m_Properties[property] = context;
            return context;
        }

        internal IEnumerable<BindableProperty> SetProperties => m_Properties.Values.Where(c => !c.IsDefault).Select(c => c.Property);

        static void BindingContextPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            bindable.m_HasInheritedContext = false;
            bindable.m_InheritedContext = null;
            bindable.ApplyBindings(fromBindingContextChanged: true);
            bindable.OnBindingContextChanged();
        }
    }

    public static class BindableObjectExtensions
    {
        public static void SetBinding(this BindableObject self, BindableProperty targetProperty, string path, BindingMode mode = BindingMode.Default,
            IValueConverter converter = null, string stringFormat = null)
        {
            if (self == null)
                throw new ArgumentNullException(nameof(self));
            if (targetProperty == null)
                throw new ArgumentNullException(nameof(targetProperty));
            var binding = new Binding(path, mode, converter, stringFormat: stringFormat);
            self.SetBinding(targetProperty, binding);
        }

        public static void SetAppThemeColor(this BindableObject self, BindableProperty targetProperty, Color light, Color dark)
        {
            // Sets the light color once and ignores the dark one, whereas Xamarin.Forms binds the
            // property so it takes the color for the current app theme and follows later theme
            // changes.
            self.SetValue(targetProperty, light);
        }
    }
}
