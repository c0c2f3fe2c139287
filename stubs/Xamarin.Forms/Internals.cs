// Stands in for Xamarin.Forms.Internals: the log, name scopes (x:Name lookups) and the Preserve attribute.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;

namespace Xamarin.Forms.Internals
{
    public abstract class LogListener
    {
        public abstract void Warning(string category, string message);
    }

    public class DelegateLogListener : LogListener
    {
        readonly Action<string, string> m_Log;

        public DelegateLogListener(Action<string, string> log)
        {
            m_Log = log;
        }

        public override void Warning(string category, string message) => m_Log(category, message);
    }

    // Warnings of the stand-in (bindings that cannot resolve, values that cannot convert); written to Debug and to the listeners.
    public static class Log
    {
        static readonly List<LogListener> s_listeners = new List<LogListener>();

        public static IList<LogListener> Listeners => s_listeners;

        public static void Warning(string category, string message)
        {
            Debug.WriteLine($"{category}: {message}");
            LogListener[] listeners;
            lock (s_listeners)
                listeners = s_listeners.ToArray();
            foreach (LogListener listener in listeners)
                listener.Warning(category, message);
        }

        public static void Warning(string category, string format, params object[] args) => Warning(category, string.Format(format, args));
    }

    public interface INameScope
    {
        object FindByName(string name);
        void RegisterName(string name, object scopedElement);
        void UnregisterName(string name);
    }

    public class NameScope : INameScope
    {
        public static readonly BindableProperty NameScopeProperty = BindableProperty.CreateAttached("NameScope", typeof(INameScope), typeof(NameScope), default(INameScope));

        readonly Dictionary<string, object> m_Names = new Dictionary<string, object>();
        /// <summary>
        /// The reverse map exists only in this stub and keeps one name per element. If an element
        /// is registered under two names, NameOf gives the later one. Unregistering either name
        /// drops the reverse entry, so NameOf then returns null.
        /// </summary>
        readonly Dictionary<object, string> m_Values = new Dictionary<object, string>();

        object INameScope.FindByName(string name) => FindByName(name);

        public object FindByName(string name) => m_Names.TryGetValue(name, out object element) ? element : null;

        public void RegisterName(string name, object scopedElement)
        {
            if (name == null)
                throw new ArgumentNullException(nameof(name));
            if (name == "")
                throw new ArgumentException("name was provided as empty string.", nameof(name));
            if (m_Names.ContainsKey(name))
                throw new ArgumentException($"An element with the key '{name}' already exists in NameScope", nameof(name));
            m_Names[name] = scopedElement;
            if (scopedElement != null)
                m_Values[scopedElement] = name;
        }

        /// <summary>
        /// Xamarin.Forms throws ArgumentException for an empty name and for a name that was never
        /// registered. This stub checks neither and simply does nothing for an unknown name.
        /// </summary>
        public void UnregisterName(string name)
        {
            if (name == null)
                throw new ArgumentNullException(nameof(name));
            if (m_Names.TryGetValue(name, out object element))
            {
                m_Names.Remove(name);
                if (element != null)
                    m_Values.Remove(element);
            }
        }

        // The x:Name an element was registered under in this scope, or null.
        public string NameOf(object element) => element != null && m_Values.TryGetValue(element, out string name) ? name : null;

        public IEnumerable<KeyValuePair<string, object>> Names => m_Names;

        public static INameScope GetNameScope(BindableObject bindable) => (INameScope)bindable.GetValue(NameScopeProperty);

        public static void SetNameScope(BindableObject bindable, INameScope value)
        {
            if (bindable.GetValue(NameScopeProperty) == null)
                bindable.SetValue(NameScopeProperty, value);
        }
    }

    [AttributeUsage(AttributeTargets.All)]
    public class PreserveAttribute : Attribute
    {
        public bool AllMembers;
        public bool Conditional;

        public PreserveAttribute(bool allMembers, bool conditional)
        {
            AllMembers = allMembers;
            Conditional = conditional;
        }

        public PreserveAttribute()
        {
        }
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public interface IDynamicResourceHandler
    {
        void SetDynamicResource(BindableProperty property, string key);
    }
}
