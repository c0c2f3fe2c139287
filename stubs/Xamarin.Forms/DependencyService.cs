// Stand-in for Xamarin.Forms.DependencyService: finds the implementations named by [assembly: Dependency] in the loaded assemblies.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Xamarin.Forms
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class DependencyAttribute : Attribute
    {
        public DependencyAttribute(Type implementorType)
        {
            Implementor = implementorType;
        }

        public Type Implementor { get; }
    }

    public enum DependencyFetchTarget
    {
        GlobalInstance,
        NewInstance
    }

    public static class DependencyService
    {
        static readonly object s_lock = new object();
        static readonly List<Type> s_types = new List<Type>();
        static readonly Dictionary<Type, object> s_instances = new Dictionary<Type, object>();
        static readonly HashSet<string> s_scanned = new HashSet<string>();

        public static T Get<T>() where T : class => Get<T>(DependencyFetchTarget.GlobalInstance);

        // GlobalInstance: the instance shared by every caller; NewInstance: a new instance for this caller.
        public static T Get<T>(DependencyFetchTarget fetchTarget) where T : class
        {
            lock (s_lock)
            {
                Type found = Find(typeof(T));
                if (found == null)
                {
                    Scan();
                    found = Find(typeof(T));
                }
                if (found == null)
                    return null;
                if (fetchTarget == DependencyFetchTarget.NewInstance)
                    return (T)Activator.CreateInstance(found, true);
                if (!s_instances.TryGetValue(found, out object instance))
                {
                    instance = Activator.CreateInstance(found, true);
                    s_instances[found] = instance;
                }
                return (T)instance;
            }
        }

        public static void Register<T>() where T : class => Register(typeof(T));

        /// <summary>
        /// T is ignored here: only TImpl is registered, ahead of every scanned or earlier
        /// registered type, and Get then returns it for any type it is assignable to, while
        /// Xamarin.Forms records TImpl as the implementation of T.
        /// </summary>
        public static void Register<T, TImpl>() where T : class where TImpl : class, T => Register(typeof(TImpl));

        static void Register(Type implementor)
        {
            lock (s_lock)
            {
                s_types.Remove(implementor);
                s_types.Insert(0, implementor);
            }
        }

        static Type Find(Type wanted) => s_types.FirstOrDefault(t => wanted.IsAssignableFrom(t));

        // Reads the Dependency attributes of the loaded assemblies and of the app's other assemblies, which Android loads with the app.
        static void Scan()
        {
            var assemblies = new List<Assembly>(AppDomain.CurrentDomain.GetAssemblies());
            foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
            {
                string name = Path.GetFileNameWithoutExtension(file);
                if (!s_scanned.Contains(name) && !assemblies.Any(a => a.GetName().Name == name))
                {
                    try
                    {
                        assemblies.Add(Assembly.Load(new AssemblyName(name)));
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            foreach (Assembly assembly in assemblies)
            {
                if (assembly.IsDynamic || !s_scanned.Add(assembly.GetName().Name))
                    continue;
                foreach (DependencyAttribute attribute in assembly.GetCustomAttributes<DependencyAttribute>())
                {
                    if (!s_types.Contains(attribute.Implementor))
                        s_types.Add(attribute.Implementor);
                }
            }
        }
    }
}
