// Stands in for Xamarin.Forms' XAML type resolution: default xmlns (Xamarin.Forms), x: types, clr-namespace/using xmlns and [XmlnsDefinition] namespaces.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Xamarin.Forms.Xaml.Internals
{
    internal static class XamlNames
    {
        public const string Forms = "http://xamarin.com/schemas/2014/forms";
        public const string X2009 = "http://schemas.microsoft.com/winfx/2009/xaml";
        public const string X2006 = "http://schemas.microsoft.com/winfx/2006/xaml";

        public static bool IsX(XNamespace ns) => ns != null && (ns.NamespaceName == X2009 || ns.NamespaceName == X2006);

        // xmlns whose attributes and elements are ignored (design time, markup compatibility).
        public static bool IsIgnorable(XNamespace ns)
        {
            string n = ns?.NamespaceName ?? "";
            return n == "http://schemas.openxmlformats.org/markup-compatibility/2006"
                || n == "http://xamarin.com/schemas/2014/forms/design"
                || n == "http://schemas.microsoft.com/expression/blend/2008";
        }
    }

    internal static class XamlTypeResolver
    {
        static readonly object s_lock = new object();
        static readonly Dictionary<string, Type> s_cache = new Dictionary<string, Type>();

        static readonly Dictionary<string, Type> s_xTypes = new Dictionary<string, Type>
        {
            { "String", typeof(string) }, { "Object", typeof(object) }, { "Boolean", typeof(bool) },
            { "Byte", typeof(byte) }, { "Int16", typeof(short) }, { "Int32", typeof(int) }, { "Int64", typeof(long) },
            { "Single", typeof(float) }, { "Double", typeof(double) }, { "Decimal", typeof(decimal) },
            { "Char", typeof(char) }, { "TimeSpan", typeof(TimeSpan) }, { "DateTime", typeof(DateTime) },
            { "Uri", typeof(Uri) }, { "Array", typeof(Array) }, { "Type", typeof(Type) },
        };

        public static Type XType(string local)
        {
            Type t;
            return s_xTypes.TryGetValue(local, out t) ? t : null;
        }

        /// <summary>Resolves "prefix:Name" (or "Name" in the default xmlns) as seen from the given element.</summary>
        public static Type ResolvePrefixed(string qualified, XElement context, Assembly local, bool markupExtension = false)
        {
            if (string.IsNullOrWhiteSpace(qualified))
                return null;
            qualified = qualified.Trim();
            int colon = qualified.IndexOf(':');
            string prefix = colon >= 0 ? qualified.Substring(0, colon) : "";
            string name = colon >= 0 ? qualified.Substring(colon + 1) : qualified;
            XNamespace ns = prefix.Length == 0 ? context.GetDefaultNamespace() : context.GetNamespaceOfPrefix(prefix);
            // An undeclared prefix gives null here, as does any type that cannot be found further
            // down; the Xamarin.Forms XamlTypeResolver throws a XamlParseException in those cases
            // instead.
            if (ns == null)
                return null;
            return Resolve(ns, name, local, markupExtension, null);
        }

        /// <summary>Resolves an xmlns and a local type name; markupExtension tries "NameExtension" first; typeArguments make a generic type.</summary>
        public static Type Resolve(XNamespace ns, string name, Assembly local, bool markupExtension, Type[] typeArguments)
        {
            if (IsXNamespace(ns))
            {
                Type xt = XType(name);
                if (xt != null)
                    return xt;
            }
            IEnumerable<string> candidates = markupExtension ? new[] { name + "Extension", name } : new[] { name };
            foreach (string candidate in candidates)
            {
                string clrName = candidate;
                if (typeArguments != null && typeArguments.Length > 0)
                    clrName += "`" + typeArguments.Length;
                Type t = ResolveClr(ns.NamespaceName, clrName, local);
                if (t != null)
                {
                    if (typeArguments != null && typeArguments.Length > 0 && t.IsGenericTypeDefinition)
                        t = t.MakeGenericType(typeArguments);
                    return t;
                }
            }
            return null;
        }

        static bool IsXNamespace(XNamespace ns) => XamlNames.IsX(ns);

        static Type ResolveClr(string xmlns, string clrName, Assembly local)
        {
            string key = xmlns + "|" + clrName + "|" + local?.FullName;
            lock (s_lock)
            {
                Type cached;
                if (s_cache.TryGetValue(key, out cached))
                    return cached;
            }
            Type found = null;
            foreach (var (clrNs, asmName) in NamespacesOf(xmlns))
            {
                found = FindType(clrNs + "." + clrName, asmName, local);
                if (found != null)
                    break;
            }
            if (found != null)
                lock (s_lock)
                    s_cache[key] = found;
            return found;
        }

        static IEnumerable<(string, string)> NamespacesOf(string xmlns)
        {
            if (xmlns.StartsWith("clr-namespace:", StringComparison.Ordinal) || xmlns.StartsWith("using:", StringComparison.Ordinal))
            {
                string rest = xmlns.Substring(xmlns.IndexOf(':') + 1);
                string clrNs = rest;
                string asm = null;
                int semi = rest.IndexOf(';');
                if (semi >= 0)
                {
                    clrNs = rest.Substring(0, semi);
                    foreach (string part in rest.Substring(semi + 1).Split(';'))
                    {
                        string p = part.Trim();
                        if (p.StartsWith("assembly=", StringComparison.Ordinal))
                            asm = p.Substring("assembly=".Length).Trim();
                    }
                }
                yield return (clrNs.Trim(), asm);
                yield break;
            }
            if (xmlns == XamlNames.Forms)
            {
                yield return ("Xamarin.Forms", null);
                yield return ("Xamarin.Forms.Xaml", null);
                yield return ("Xamarin.Forms.Shapes", null);
            }
            // [XmlnsDefinition] in the loaded assemblies.
            foreach (Assembly a in LoadedAssemblies())
            {
                object[] attrs;
                try
                {
                    attrs = a.GetCustomAttributes(false);
                }
                catch
                {
                    continue;
                }
                foreach (object attr in attrs)
                {
                    Type at = attr.GetType();
                    if (at.Name != "XmlnsDefinitionAttribute")
                        continue;
                    string xmlNamespace = at.GetProperty("XmlNamespace")?.GetValue(attr) as string;
                    string clrNamespace = at.GetProperty("ClrNamespace")?.GetValue(attr) as string;
                    string assemblyName = at.GetProperty("AssemblyName")?.GetValue(attr) as string;
                    if (xmlNamespace == xmlns && clrNamespace != null)
                        yield return (clrNamespace, assemblyName ?? a.GetName().Name);
                }
            }
        }

        public static Type FindType(string fullName, string assemblyName, Assembly local)
        {
            Assembly named = null;
            if (!string.IsNullOrEmpty(assemblyName))
            {
                named = LoadedAssemblies().FirstOrDefault(a => a.GetName().Name == assemblyName);
                if (named == null)
                {
                    try
                    {
                        named = Assembly.Load(new AssemblyName(assemblyName));
                    }
                    catch
                    {
                        named = null;
                    }
                }
                Type t = named?.GetType(fullName, false);
                if (t != null)
                    return t;
            }
            if (local != null)
            {
                Type t = local.GetType(fullName, false);
                if (t != null)
                    return t;
            }
            Type core = typeof(BindableObject).Assembly.GetType(fullName, false);
            if (core != null)
                return core;
            foreach (Assembly a in LoadedAssemblies())
            {
                Type t = a.GetType(fullName, false);
                if (t != null)
                    return t;
            }
            // Assemblies referenced by the local one that are not loaded yet.
            if (local != null)
            {
                foreach (AssemblyName an in local.GetReferencedAssemblies())
                {
                    Assembly a;
                    try
                    {
                        a = Assembly.Load(an);
                    }
                    catch
                    {
                        continue;
                    }
                    Type t = a.GetType(fullName, false);
                    if (t != null)
                        return t;
                }
            }
            return null;
        }

        static Assembly[] LoadedAssemblies() => AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).ToArray();
    }
}
