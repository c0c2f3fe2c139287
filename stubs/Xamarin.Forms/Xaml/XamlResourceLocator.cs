// Stands in for Xamarin.Forms' XAML resource lookup (XamlResourceIdAttribute / ResourceLoader): finds the .xaml embedded for a class by its x:Class.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;

namespace Xamarin.Forms.Xaml.Internals
{
    /// <summary>
    /// Maps a type to its embedded .xaml resource. On the first call for an assembly, it reads the
    /// first element's x:Class of each resource ending in .xaml, checking the 2009 namespace before
    /// 2006, and caches a class-to-name map under a lock that keeps the first match. A type missing
    /// from that map falls back to a resource named after its short name plus .xaml; if none
    /// matches, the result is null.
    /// </summary>
    internal sealed class XamlResource
    {
        public string Name;
        public string Text;
    }

    internal static class XamlResourceLocator
    {
        static readonly object s_lock = new object();
        // assembly -> (x:Class -> resource name)
        static readonly Dictionary<Assembly, Dictionary<string, string>> s_byClass = new Dictionary<Assembly, Dictionary<string, string>>();

        public static XamlResource Find(Type callingType)
        {
            Assembly asm = callingType.Assembly;
            Dictionary<string, string> map = ClassMap(asm);
            string name;
            if (!map.TryGetValue(callingType.FullName, out name))
            {
                // Fall back on a resource named after the class' file.
                string file = callingType.Name + ".xaml";
                foreach (string res in asm.GetManifestResourceNames())
                {
                    if (res.Equals(file, StringComparison.OrdinalIgnoreCase)
                        || res.EndsWith("/" + file, StringComparison.OrdinalIgnoreCase)
                        || res.EndsWith("\\" + file, StringComparison.OrdinalIgnoreCase)
                        || res.EndsWith("." + file, StringComparison.OrdinalIgnoreCase))
                    {
                        name = res;
                        break;
                    }
                }
            }
            if (name == null)
                return null;
            return new XamlResource { Name = name, Text = Read(asm, name) };
        }

        static Dictionary<string, string> ClassMap(Assembly asm)
        {
            lock (s_lock)
            {
                Dictionary<string, string> map;
                if (s_byClass.TryGetValue(asm, out map))
                    return map;
                map = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (string res in asm.GetManifestResourceNames())
                {
                    if (!res.EndsWith(".xaml", StringComparison.OrdinalIgnoreCase))
                        continue;
                    string cls = ReadClass(asm, res);
                    if (cls != null && !map.ContainsKey(cls))
                        map[cls] = res;
                }
                s_byClass[asm] = map;
                return map;
            }
        }

        static string Read(Assembly asm, string name)
        {
            using (Stream s = asm.GetManifestResourceStream(name))
            using (var r = new StreamReader(s))
                return r.ReadToEnd();
        }

        static string ReadClass(Assembly asm, string name)
        {
            try
            {
                using (Stream s = asm.GetManifestResourceStream(name))
                using (XmlReader r = XmlReader.Create(s, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore }))
                {
                    while (r.Read())
                    {
                        if (r.NodeType != XmlNodeType.Element)
                            continue;
                        string cls = r.GetAttribute("Class", XamlNames.X2009) ?? r.GetAttribute("Class", XamlNames.X2006);
                        return cls?.Trim();
                    }
                }
            }
            catch (XmlException)
            {
            }
            return null;
        }
    }
}
