// Stands in for Xamarin.Forms' resources and styling: ResourceDictionary, Style, Setter, triggers, behaviors, effects and the VisualStateManager.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    public interface IResourceDictionary : IEnumerable<KeyValuePair<string, object>>
    {
        bool TryGetValue(string key, out object value);
    }

    public class ResourceDictionary : IResourceDictionary, IDictionary<string, object>
    {
        readonly Dictionary<string, object> m_InnerDictionary = new Dictionary<string, object>();
        readonly ObservableCollection<ResourceDictionary> m_MergedDictionaries = new ObservableCollection<ResourceDictionary>();
        ResourceDictionary m_MergedInstance;
        Type m_MergedWith;

        public ICollection<ResourceDictionary> MergedDictionaries => m_MergedDictionaries;

        [TypeConverter(typeof(TypeTypeConverter))]
        [Obsolete("MergedWith is obsolete as of version 2.5.0. Please use MergedDictionaries instead.")]
        public Type MergedWith
        {
            get { return m_MergedWith; }
            set
            {
                if (m_MergedWith == value)
                    return;
                if (!typeof(ResourceDictionary).IsAssignableFrom(value))
                    throw new ArgumentException("MergedWith should inherit from ResourceDictionary");
                m_MergedWith = value;
                m_MergedInstance = (ResourceDictionary)Activator.CreateInstance(value);
            }
        }

        // Set by the XAML loader when the dictionary comes from another file.
        public Uri Source { get; set; }

        public int Count => m_InnerDictionary.Count;

        bool ICollection<KeyValuePair<string, object>>.IsReadOnly => false;

        public ICollection<string> Keys => m_InnerDictionary.Keys;
        public ICollection<object> Values => m_InnerDictionary.Values;

        public object this[string index]
        {
            get
            {
                if (TryGetValue(index, out object value))
                    return value;
                throw new KeyNotFoundException($"The resource '{index}' is not present in the dictionary.");
            }
            set { m_InnerDictionary[index] = value; }
        }

        public void Add(string key, object value)
        {
            if (ContainsKey(key))
                throw new ArgumentException($"A resource with the key '{key}' is already present in the ResourceDictionary.");
            m_InnerDictionary.Add(key, value);
        }

        // An implicit style, keyed by its target type.
        public void Add(Style style)
        {
            // A style with a Class is stored alone under the class key in this stub, so adding a
            // second style of the same Class throws ArgumentException. Xamarin.Forms instead keeps
            // a list of styles under that key and appends each new one to it.
            if (string.IsNullOrEmpty(style.Class))
                Add(style.TargetType.FullName, style);
            else
                Add(Style.StyleClassPrefix + style.Class, style);
        }

        public void Add(ResourceDictionary mergedResourceDictionary) => m_MergedDictionaries.Add(mergedResourceDictionary);

        void ICollection<KeyValuePair<string, object>>.Add(KeyValuePair<string, object> item) => Add(item.Key, item.Value);

        public void Clear() => m_InnerDictionary.Clear();

        bool ICollection<KeyValuePair<string, object>>.Contains(KeyValuePair<string, object> item) => ((ICollection<KeyValuePair<string, object>>)m_InnerDictionary).Contains(item);

        void ICollection<KeyValuePair<string, object>>.CopyTo(KeyValuePair<string, object>[] array, int arrayIndex) => ((ICollection<KeyValuePair<string, object>>)m_InnerDictionary).CopyTo(array, arrayIndex);

        bool ICollection<KeyValuePair<string, object>>.Remove(KeyValuePair<string, object> item) => ((ICollection<KeyValuePair<string, object>>)m_InnerDictionary).Remove(item);

        public bool ContainsKey(string key) => m_InnerDictionary.ContainsKey(key);

        public bool Remove(string key) => m_InnerDictionary.Remove(key);

        public bool TryGetValue(string key, out object value)
        {
            if (m_InnerDictionary.TryGetValue(key, out value))
                return true;
            if (m_MergedInstance != null && m_MergedInstance.TryGetValue(key, out value))
                return true;
            foreach (ResourceDictionary merged in m_MergedDictionaries.Reverse())
            {
                if (merged != null && merged.TryGetValue(key, out value))
                    return true;
            }
            value = null;
            return false;
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => m_InnerDictionary.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class TypeTypeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value) => Type.GetType(value, true);
    }

    [ContentProperty("Setters")]
    public sealed class Style
    {
        internal const string StyleClassPrefix = "Xamarin.Forms.StyleClass.";

        readonly List<WeakReference<BindableObject>> m_Targets = new List<WeakReference<BindableObject>>();
        IList<Behavior> m_Behaviors;
        IList<TriggerBase> m_Triggers;

        public Style(Type targetType)
        {
            TargetType = targetType ?? throw new ArgumentNullException(nameof(targetType));
            Setters = new List<Setter>();
        }

        public bool ApplyToDerivedTypes { get; set; }
        public Style BasedOn { get; set; }
        public string BaseResourceKey { get; set; }
        public IList<Behavior> Behaviors => m_Behaviors ?? (m_Behaviors = new List<Behavior>());
        public bool CanCascade { get; set; }
        public string Class { get; set; }
        public IList<Setter> Setters { get; }
        public IList<TriggerBase> Triggers => m_Triggers ?? (m_Triggers = new List<TriggerBase>());
        public Type TargetType { get; }

        // Sets each setter's value on the element, except where the element has its own value.
        internal void Apply(BindableObject bindable)
        {
            // Unlike Xamarin.Forms, this stub never attaches the style's Behaviors or Triggers and
            // never looks up BaseResourceKey. Only BasedOn and the setters reach the element.
            BasedOn?.Apply(bindable);
            foreach (Setter setter in Setters)
            {
                if (setter.Property == null || bindable.IsSet(setter.Property))
                    continue;
                setter.Apply(bindable);
            }
            m_Targets.Add(new WeakReference<BindableObject>(bindable));
        }

        internal void UnApply(BindableObject bindable)
        {
            // This stub drops only the weak reference, so the values its setters gave stay on the
            // element. Xamarin.Forms also undoes the setters, detaches the triggers and behaviors,
            // and unapplies BasedOn.
            m_Targets.RemoveAll(w => !w.TryGetTarget(out BindableObject b) || b == bindable);
        }
    }

    [ContentProperty("Value")]
    public sealed class Setter
    {
        public BindableProperty Property { get; set; }
        public string TargetName { get; set; }
        public object Value { get; set; }

        internal void Apply(BindableObject target)
        {
            if (Property == null)
                return;
            if (Value is BindingBase binding)
            {
                target.SetBinding(Property, binding);
                return;
            }
            object value = Value;
            if (value is string text && Property.ReturnType != typeof(string) && Property.ReturnType != typeof(object))
            {
                TypeConverter converter = TypeConversionHelper.GetConverter(Property.ReturnType);
                if (converter != null)
                    value = converter.ConvertFromInvariantString(text);
            }
            if (Property.IsReadOnly)
                target.SetValue(Property.Key, value);
            else
                target.SetValue(Property, value);
        }

        internal void UnApply(BindableObject target)
        {
            if (Property == null || Property.IsReadOnly)
                return;
            if (Value is BindingBase)
                target.RemoveBinding(Property);
            target.ClearValue(Property);
        }
    }

    public abstract class Behavior : BindableObject, IAttachedObject
    {
        internal Behavior(Type associatedType)
        {
            AssociatedType = associatedType ?? throw new ArgumentNullException(nameof(associatedType));
        }

        protected Type AssociatedType { get; }

        void IAttachedObject.AttachTo(BindableObject bindable)
        {
            if (bindable == null)
                throw new ArgumentNullException(nameof(bindable));
            if (!AssociatedType.IsInstanceOfType(bindable))
                throw new InvalidOperationException("bindable not an instance of AssociatedType");
            OnAttachedTo(bindable);
        }

        void IAttachedObject.DetachFrom(BindableObject bindable) => OnDetachingFrom(bindable);

        protected virtual void OnAttachedTo(BindableObject bindable)
        {
        }

        protected virtual void OnDetachingFrom(BindableObject bindable)
        {
        }
    }

    public abstract class Behavior<T> : Behavior where T : BindableObject
    {
        protected Behavior() : base(typeof(T))
        {
        }

        protected override void OnAttachedTo(BindableObject bindable)
        {
            base.OnAttachedTo(bindable);
            OnAttachedTo((T)bindable);
        }

        protected virtual void OnAttachedTo(T bindable)
        {
        }

        protected override void OnDetachingFrom(BindableObject bindable)
        {
            OnDetachingFrom((T)bindable);
            base.OnDetachingFrom(bindable);
        }

        protected virtual void OnDetachingFrom(T bindable)
        {
        }
    }

    public abstract class TriggerAction
    {
        internal TriggerAction(Type associatedType)
        {
            AssociatedType = associatedType;
        }

        protected Type AssociatedType { get; }

        protected abstract void Invoke(object sender);

        internal void DoInvoke(object sender) => Invoke(sender);
    }

    public abstract class TriggerAction<T> : TriggerAction where T : BindableObject
    {
        protected TriggerAction() : base(typeof(T))
        {
        }

        protected override void Invoke(object sender) => Invoke((T)sender);

        protected abstract void Invoke(T sender);
    }

    // A trigger applies its setters while its condition holds on the element it is attached to.
    public abstract class TriggerBase : BindableObject, IAttachedObject
    {
        readonly List<BindableObject> m_Attached = new List<BindableObject>();

        internal TriggerBase(Type targetType)
        {
            TargetType = targetType ?? throw new ArgumentNullException(nameof(targetType));
            EnterActions = new List<TriggerAction>();
            ExitActions = new List<TriggerAction>();
        }

        public IList<TriggerAction> EnterActions { get; }
        public IList<TriggerAction> ExitActions { get; }
        public bool IsSealed { get; private set; }
        public Type TargetType { get; }

        internal IList<Setter> SettersInternal { get; } = new List<Setter>();

        void IAttachedObject.AttachTo(BindableObject bindable)
        {
            IsSealed = true;
            m_Attached.Add(bindable);
            OnAttached(bindable);
        }

        void IAttachedObject.DetachFrom(BindableObject bindable)
        {
            m_Attached.Remove(bindable);
            OnDetached(bindable);
            Leave(bindable);
        }

        internal virtual void OnAttached(BindableObject bindable)
        {
        }

        internal virtual void OnDetached(BindableObject bindable)
        {
        }

        internal void Enter(BindableObject bindable)
        {
            foreach (Setter setter in SettersInternal)
                setter.Apply(bindable);
            foreach (TriggerAction action in EnterActions)
                action.DoInvoke(bindable);
        }

        internal void Leave(BindableObject bindable)
        {
            foreach (Setter setter in SettersInternal)
                setter.UnApply(bindable);
            foreach (TriggerAction action in ExitActions)
                action.DoInvoke(bindable);
        }
    }

    [ContentProperty("Setters")]
    public sealed class Trigger : TriggerBase
    {
        readonly Dictionary<BindableObject, bool> m_States = new Dictionary<BindableObject, bool>();

        public Trigger(Type targetType) : base(targetType)
        {
        }

        public BindableProperty Property { get; set; }
        public object Value { get; set; }
        public IList<Setter> Setters => SettersInternal;

        internal override void OnAttached(BindableObject bindable)
        {
            bindable.PropertyChanged += OnPropertyChanged;
            Evaluate(bindable);
        }

        internal override void OnDetached(BindableObject bindable)
        {
            bindable.PropertyChanged -= OnPropertyChanged;
            m_States.Remove(bindable);
        }

        void OnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (Property != null && e.PropertyName == Property.PropertyName)
                Evaluate((BindableObject)sender);
        }

        void Evaluate(BindableObject bindable)
        {
            if (Property == null)
                return;
            object expected = Value;
            if (expected != null)
                BindableProperty.TryConvertTo(ref expected, Property.ReturnType);
            bool holds = Equals(bindable.GetValue(Property), expected);
            m_States.TryGetValue(bindable, out bool held);
            if (holds == held)
                return;
            m_States[bindable] = holds;
            if (holds)
                Enter(bindable);
            else
                Leave(bindable);
        }
    }

    /// <summary>
    /// Nothing in this stub reads Binding or Value, and attaching it runs only the empty base
    /// hooks, so its setters are never applied. In Xamarin.Forms the setters take effect while the
    /// bound value equals Value.
    /// </summary>
    [ContentProperty("Setters")]
    public sealed class DataTrigger : TriggerBase
    {
        public DataTrigger(Type targetType) : base(targetType)
        {
        }

        public BindingBase Binding { get; set; }
        public object Value { get; set; }
        public IList<Setter> Setters => SettersInternal;
    }

    /// <summary>
    /// This stub never subscribes to the named Event, so Actions never run. Xamarin.Forms invokes
    /// them each time that event fires on the element.
    /// </summary>
    [ContentProperty("Actions")]
    public sealed class EventTrigger : TriggerBase
    {
        public EventTrigger() : base(typeof(BindableObject))
        {
        }

        public IList<TriggerAction> Actions { get; } = new List<TriggerAction>();
        public string Event { get; set; }
    }

    public abstract class Effect
    {
        internal Effect()
        {
        }

        public Element Element { get; internal set; }
        public bool IsAttached { get; private set; }
        public string ResolveId { get; internal set; }

        public static Effect Resolve(string name)
        {
            Effect result = null;
            if (EffectRegistry.TryGet(name, out Type type))
                result = (Effect)Activator.CreateInstance(type);
            if (result == null)
                result = new NullEffect();
            result.ResolveId = name;
            return result;
        }

        protected abstract void OnAttached();
        protected abstract void OnDetached();

        internal void SendAttached()
        {
            if (IsAttached)
                return;
            OnAttached();
            IsAttached = true;
        }

        internal void SendDetached()
        {
            if (!IsAttached)
                return;
            OnDetached();
            IsAttached = false;
        }
    }

    internal sealed class NullEffect : Effect
    {
        protected override void OnAttached()
        {
        }

        protected override void OnDetached()
        {
        }
    }

    public class RoutingEffect : Effect
    {
        protected RoutingEffect(string effectId)
        {
            Inner = Resolve(effectId);
        }

        internal Effect Inner { get; }

        protected override void OnAttached()
        {
        }

        protected override void OnDetached()
        {
        }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class ExportEffectAttribute : Attribute
    {
        public ExportEffectAttribute(Type effectType, string uniqueName)
        {
            if (uniqueName.Contains("."))
                throw new ArgumentException("uniqueName must not contain a .");
            Type = effectType;
            Id = uniqueName;
        }

        internal string Id { get; }
        internal Type Type { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public class ResolutionGroupNameAttribute : Attribute
    {
        public ResolutionGroupNameAttribute(string name)
        {
            ShortName = name;
        }

        internal string ShortName { get; }
    }

    // The effects exported by the loaded assemblies ([assembly: ExportEffect] under a ResolutionGroupName).
    internal static class EffectRegistry
    {
        static Dictionary<string, Type> s_effects;

        public static bool TryGet(string name, out Type type)
        {
            if (s_effects == null)
            {
                var effects = new Dictionary<string, Type>();
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (assembly.IsDynamic)
                        continue;
                    try
                    {
                        string group = assembly.GetCustomAttribute<ResolutionGroupNameAttribute>()?.ShortName ?? "Xamarin";
                        foreach (ExportEffectAttribute export in assembly.GetCustomAttributes<ExportEffectAttribute>())
                            effects[group + "." + export.Id] = export.Type;
                    }
                    catch (Exception)
                    {
                    }
                }
                s_effects = effects;
            }
            return s_effects.TryGetValue(name, out type);
        }
    }

    public static class VisualStateManager
    {
        public class CommonStates
        {
            public const string Normal = "Normal";
            public const string Disabled = "Disabled";
            public const string Focused = "Focused";
            public const string Selected = "Selected";
        }

        public static readonly BindableProperty VisualStateGroupsProperty = BindableProperty.CreateAttached("VisualStateGroups", typeof(VisualStateGroupList), typeof(VisualElement),
            defaultValue: null, propertyChanged: (bindable, oldValue, newValue) =>
            {
                if (bindable is VisualElement element)
                    element.ChangeVisualState();
            },
            defaultValueCreator: bindable => new VisualStateGroupList());

        public static IList<VisualStateGroup> GetVisualStateGroups(VisualElement visualElement) => (IList<VisualStateGroup>)visualElement.GetValue(VisualStateGroupsProperty);

        public static void SetVisualStateGroups(VisualElement visualElement, VisualStateGroupList value) => visualElement.SetValue(VisualStateGroupsProperty, value);

        public static bool HasVisualStateGroups(this VisualElement element) => element.IsSet(VisualStateGroupsProperty);

        // Moves each group holding a state of that name to it: the old state's setters are undone, the new one's applied.
        public static bool GoToState(VisualElement visualElement, string name)
        {
            if (!visualElement.IsSet(VisualStateGroupsProperty))
                return false;
            // Xamarin.Forms returns true at the first group that is already in, or holds, the
            // named state. This stub goes on through every group and switches each one that holds
            // it.
            bool found = false;
            foreach (VisualStateGroup group in GetVisualStateGroups(visualElement))
            {
                VisualState target = group.States.FirstOrDefault(s => s.Name == name);
                if (target == null)
                    continue;
                found = true;
                if (group.CurrentState == target)
                    continue;
                if (group.CurrentState != null)
                    foreach (Setter setter in group.CurrentState.Setters)
                        setter.UnApply(TargetOf(visualElement, setter));
                group.CurrentState = target;
                foreach (Setter setter in target.Setters)
                    setter.Apply(TargetOf(visualElement, setter));
            }
            return found;
        }

        static BindableObject TargetOf(VisualElement element, Setter setter)
        {
            if (string.IsNullOrEmpty(setter.TargetName))
                return element;
            try
            {
                return element.FindByName(setter.TargetName) as BindableObject ?? element;
            }
            catch (InvalidOperationException)
            {
                return element;
            }
        }
    }

    public class VisualStateGroupList : IList<VisualStateGroup>
    {
        readonly List<VisualStateGroup> m_Groups = new List<VisualStateGroup>();

        public VisualStateGroupList()
        {
        }

        public VisualStateGroupList(bool isDefault)
        {
        }

        public int Count => m_Groups.Count;
        public bool IsReadOnly => false;

        public VisualStateGroup this[int index]
        {
            get { return m_Groups[index]; }
            set { m_Groups[index] = value; }
        }

        public void Add(VisualStateGroup item) => m_Groups.Add(item ?? throw new ArgumentNullException(nameof(item)));
        public void Clear() => m_Groups.Clear();
        public bool Contains(VisualStateGroup item) => m_Groups.Contains(item);
        public void CopyTo(VisualStateGroup[] array, int arrayIndex) => m_Groups.CopyTo(array, arrayIndex);
        public IEnumerator<VisualStateGroup> GetEnumerator() => m_Groups.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public int IndexOf(VisualStateGroup item) => m_Groups.IndexOf(item);
        public void Insert(int index, VisualStateGroup item) => m_Groups.Insert(index, item);
        public bool Remove(VisualStateGroup item) => m_Groups.Remove(item);
        public void RemoveAt(int index) => m_Groups.RemoveAt(index);
    }

    [ContentProperty("States")]
    public sealed class VisualStateGroup
    {
        public VisualStateGroup()
        {
            States = new List<VisualState>();
        }

        public Type TargetType { get; set; }
        public string Name { get; set; }
        public IList<VisualState> States { get; }
        public VisualState CurrentState { get; internal set; }
    }

    [ContentProperty("Setters")]
    public sealed class VisualState
    {
        public VisualState()
        {
            Setters = new List<Setter>();
        }

        public string Name { get; set; }
        public IList<Setter> Setters { get; }
        public Type TargetType { get; set; }
    }
}
