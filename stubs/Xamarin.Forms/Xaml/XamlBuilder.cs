// Stands in for Xamarin.Forms' run-time XAML loader (XamlLoader and its visitors): builds a .xaml tree onto an existing root object.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;

namespace Xamarin.Forms.Xaml.Internals
{
    internal static class XamlBuilder
    {
        /// <summary>Marks "nothing to set" (an OnPlatform without a match, a failed element…).</summary>
        internal static readonly object NoValue = new object();

        const BindingFlags AnyInstance = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;
        const BindingFlags AnyStatic = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly;

        internal sealed class NameScope
        {
            readonly Dictionary<string, object> m_names = new Dictionary<string, object>(StringComparer.Ordinal);

            public NameScope(NameScope parent)
            {
                Parent = parent;
            }

            public NameScope Parent { get; }
            public object Native;   // Xamarin.Forms.Internals.NameScope of the stand-in, when it has one

            public bool Register(string name, object value)
            {
                bool fresh = !m_names.ContainsKey(name);
                m_names[name] = value;
                if (Native != null)
                {
                    try
                    {
                        Native.GetType().GetMethod("RegisterName", new[] { typeof(string), typeof(object) })?.Invoke(Native, new[] { name, value });
                    }
                    catch (TargetInvocationException)
                    {
                    }
                }
                return fresh;
            }

            public bool TryFind(string name, out object value)
            {
                for (NameScope s = this; s != null; s = s.Parent)
                    if (s.m_names.TryGetValue(name, out value))
                        return true;
                value = null;
                return false;
            }

            public object Find(string name)
            {
                object v;
                return TryFind(name, out v) ? v : null;
            }
        }

        /// <summary>A built object and the XAML element it came from, with its XAML parent (for StaticResource lookups).</summary>
        internal sealed class Node
        {
            public Node(object instance, Node parent, XElement element)
            {
                Instance = instance;
                Parent = parent;
                Element = element;
            }

            public object Instance;
            public Node Parent { get; }
            public XElement Element { get; }
        }

        internal sealed class Context
        {
            public object Root;
            public Assembly LocalAssembly;
            public NameScope Scope;
            public bool InTemplate;
            public string Source;
            public List<Action> Fixups = new List<Action>();
            public Dictionary<object, HashSet<string>> ConsumedAttributes = new Dictionary<object, HashSet<string>>(ReferenceEqualityComparer.Instance);
        }

        sealed class DeferredReference : Exception
        {
            public DeferredReference(string name)
                : base("x:Reference " + name + " not found")
            {
                Name = name;
            }

            public string Name { get; }
        }

        sealed class PropertyTarget
        {
            public string Name;
            public BindableProperty Bp;
            public PropertyInfo Clr;
            public MethodInfo AttachedGetter;
            public MethodInfo AttachedSetter;

            public Type Type => Bp?.ReturnType ?? Clr?.PropertyType ?? AttachedSetter?.GetParameters()[1].ParameterType ?? typeof(object);
            public MemberInfo ConverterMember => (MemberInfo)Clr ?? AttachedGetter;
            public object ServiceTarget => (object)Bp ?? Clr;

            public bool CanWrite => (Bp != null && !Bp.IsReadOnly) || Clr?.SetMethod != null || AttachedSetter != null;
        }

        // ------------------------------------------------------------------ entry

        public static void Load(object view, string xaml, Type callingType, string source)
        {
            if (view == null)
                throw new ArgumentNullException(nameof(view));
            XDocument doc;
            try
            {
                doc = XDocument.Parse(xaml, LoadOptions.SetLineInfo);
            }
            catch (XmlException e)
            {
                throw new XamlParseException((source ?? "XAML") + ": " + e.Message, null, e);
            }
            var ctx = new Context
            {
                Root = view,
                LocalAssembly = callingType?.Assembly ?? view.GetType().Assembly,
                Scope = new NameScope(null),
                Source = source ?? callingType?.FullName,
            };
            AttachNativeScope(view, ctx.Scope);
            var node = new Node(view, null, doc.Root);
            RegisterName(doc.Root, view, ctx);
            Populate(view, doc.Root, ctx, node);
            RunFixups(ctx);
        }

        // ------------------------------------------------------------------ diagnostics

        static bool Strict => Environment.GetEnvironmentVariable("XF_XAML_STRICT") == "1";

        /// <summary>
        /// Unless XF_XAML_STRICT is "1", any problem reported here is logged and loading carries on
        /// with the element or value dropped. Xamarin.Forms' XAML loader instead throws a
        /// XamlParseException for unknown types, properties, resource keys and similar errors. With
        /// the variable set, this stub throws too, but before the message is logged.
        /// </summary>
        static void Warn(Context ctx, IXmlLineInfo where, string message, Exception inner = null)
        {
            string at = where != null && where.HasLineInfo() ? $"{where.LineNumber}:{where.LinePosition}" : "?";
            string text = $"{ctx?.Source} ({at}): {message}";
            if (Strict)
                throw new XamlParseException(text, null, inner);
            text += inner != null ? " (" + Unwrap(inner).Message + ")" : "";
            Xamarin.Forms.Internals.Log.Warning("Xaml", text);
            // Once per distinct message: a template's warnings would otherwise repeat for every cell.
            lock (s_warned)
                if (!s_warned.Add(text))
                    return;
            Console.Error.WriteLine("XAML warning: " + text);
        }

        static readonly HashSet<string> s_warned = new HashSet<string>();

        static Exception Unwrap(Exception e)
        {
            while (e is TargetInvocationException && e.InnerException != null)
                e = e.InnerException;
            return e;
        }

        static void RunFixups(Context ctx)
        {
            while (ctx.Fixups.Count > 0)
            {
                List<Action> pending = ctx.Fixups.ToList();
                ctx.Fixups.Clear();
                foreach (Action a in pending)
                {
                    try
                    {
                        a();
                    }
                    catch (DeferredReference d)
                    {
                        Warn(ctx, null, d.Message);
                    }
                }
            }
        }

        // ------------------------------------------------------------------ elements

        static object CreateElement(XElement el, Context ctx, Node parent)
        {
            XNamespace ns = el.Name.Namespace;
            string local = el.Name.LocalName;
            if (XamlNames.IsX(ns))
                return CreateXElement(el, ctx, parent);
            if (ns.NamespaceName == XamlNames.Forms && (local == "OnPlatform" || local == "OnIdiom"))
                return CreateOnElement(el, ctx, parent, local == "OnPlatform");

            Type[] typeArgs = TypeArguments(el, ctx);
            Type type = XamlTypeResolver.Resolve(ns, local, ctx.LocalAssembly, false, typeArgs);
            if (type == null)
            {
                // A type that cannot be resolved only gives a warning here, and the element yields
                // NoValue, so its parent simply leaves it out. Xamarin.Forms stops loading with a
                // XamlParseException at this point.
                Warn(ctx, el, $"Type {local} not found in xmlns {ns.NamespaceName}");
                return NoValue;
            }
            if (type.GetConstructor(new[] { typeof(Func<object>) }) != null && type.Name.EndsWith("Template", StringComparison.Ordinal))
                return CreateTemplate(type, el, ctx, parent);

            string text = string.Concat(el.Nodes().OfType<XText>().Select(t => t.Value)).Trim();
            bool onlyText = !el.Elements().Any() && text.Length > 0;
            if (onlyText && (type.IsValueType || type == typeof(string) || type.GetConstructor(Type.EmptyTypes) == null))
            {
                object v = XamlValueConverter.Convert(text, type, type, n => ResolveTypeName(n, el, ctx));
                if (v == XamlValueConverter.Failed)
                {
                    Warn(ctx, el, $"Cannot convert '{text}' to {type.Name}");
                    return NoValue;
                }
                RegisterName(el, v, ctx);
                return v;
            }

            object instance;
            try
            {
                instance = Instantiate(type, el, ctx, parent);
            }
            catch (Exception e) when (!(e is XamlParseException))
            {
                // Constructor failures are caught and turned into a warning, and the element is
                // skipped. Xamarin.Forms lets the failure end the load. XamlParseException is
                // still let through here, even in non-strict mode.
                Warn(ctx, el, $"Cannot create {type.FullName}", e);
                return NoValue;
            }
            if (instance == NoValue)
                return NoValue;
            var node = new Node(instance, parent, el);
            RegisterName(el, instance, ctx);
            Populate(instance, el, ctx, node);
            return instance;
        }

        static object Instantiate(Type type, XElement el, Context ctx, Node parent)
        {
            XElement argsEl = el.Elements().FirstOrDefault(e => XamlNames.IsX(e.Name.Namespace) && e.Name.LocalName == "Arguments");
            string factory = XAttr(el, "FactoryMethod");
            if (argsEl == null && factory == null)
            {
                if (type.IsValueType || type.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null) != null)
                    return Activator.CreateInstance(type, true);
                return InstantiateFromAttributes(type, el, ctx, parent);
            }

            var args = new List<object>();
            if (argsEl != null)
                foreach (XElement a in argsEl.Elements())
                {
                    object v = CreateElement(a, ctx, parent);
                    args.Add(v == NoValue ? null : v);
                }
            IEnumerable<MethodBase> candidates = factory != null
                ? (IEnumerable<MethodBase>)type.GetMethods(BindingFlags.Public | BindingFlags.Static).Where(m => m.Name == factory)
                : type.GetConstructors();
            foreach (MethodBase m in candidates)
            {
                ParameterInfo[] ps = m.GetParameters();
                if (ps.Length != args.Count)
                    continue;
                var converted = new object[args.Count];
                bool ok = true;
                for (int i = 0; i < ps.Length && ok; i++)
                {
                    converted[i] = XamlValueConverter.Convert(args[i], ps[i].ParameterType, ps[i].Member, n => ResolveTypeName(n, el, ctx));
                    ok = converted[i] != XamlValueConverter.Failed;
                }
                if (!ok)
                    continue;
                return m is ConstructorInfo c ? c.Invoke(converted) : m.Invoke(null, converted);
            }
            Warn(ctx, el, $"No constructor or factory method of {type.Name} takes these x:Arguments");
            return NoValue;
        }

        // A type without a parameterless constructor (Style(Type targetType)…): its constructor parameters come from the attributes of the same names.
        static object InstantiateFromAttributes(Type type, XElement el, Context ctx, Node parent)
        {
            var attrs = el.Attributes().Where(a => !a.IsNamespaceDeclaration && a.Name.Namespace == XNamespace.None).ToList();
            foreach (ConstructorInfo c in type.GetConstructors().OrderByDescending(c => c.GetParameters().Length))
            {
                ParameterInfo[] ps = c.GetParameters();
                var values = new object[ps.Length];
                var used = new HashSet<string>();
                bool ok = true;
                for (int i = 0; i < ps.Length && ok; i++)
                {
                    XAttribute a = attrs.FirstOrDefault(x => x.Name.LocalName.Equals(ps[i].Name, StringComparison.OrdinalIgnoreCase));
                    if (a == null)
                    {
                        ok = false;
                        break;
                    }
                    object raw = EvaluateAttributeValue(a.Value, null, null, el, ctx, parent);
                    values[i] = XamlValueConverter.Convert(raw, ps[i].ParameterType, ps[i].Member, n => ResolveTypeName(n, el, ctx));
                    ok = values[i] != XamlValueConverter.Failed;
                    used.Add(a.Name.LocalName);
                }
                if (!ok)
                    continue;
                object instance = c.Invoke(values);
                ctx.ConsumedAttributes[instance] = used;
                return instance;
            }
            Warn(ctx, el, $"{type.Name} has no parameterless constructor, and no constructor whose parameters the attributes give");
            return NoValue;
        }

        static void Populate(object instance, XElement el, Context ctx, Node node)
        {
            ApplyAttributes(instance, el, ctx, node);
            foreach (XNode child in el.Nodes())
            {
                if (child is XElement ce)
                {
                    if (XamlNames.IsIgnorable(ce.Name.Namespace))
                        continue;
                    if (XamlNames.IsX(ce.Name.Namespace) && ce.Name.LocalName == "Arguments")
                        continue;
                    try
                    {
                        if (ce.Name.LocalName.Contains("."))
                        {
                            ApplyPropertyElement(instance, ce, ctx, node);
                            continue;
                        }
                        object value = CreateElement(ce, ctx, node);
                        if (value != NoValue)
                            AddContent(instance, value, ce, ctx, node);
                    }
                    catch (DeferredReference d)
                    {
                        Warn(ctx, ce, d.Message);
                    }
                    catch (Exception e) when (!(e is XamlParseException) && !Strict)
                    {
                        Warn(ctx, ce, $"Cannot apply <{ce.Name.LocalName}> to {instance.GetType().Name}", e);
                    }
                }
                else if (child is XText text && text.Value.Trim().Length > 0)
                {
                    AddContent(instance, text.Value.Trim(), el, ctx, node);
                }
            }
        }

        static void ApplyAttributes(object instance, XElement el, Context ctx, Node node)
        {
            HashSet<string> consumed;
            ctx.ConsumedAttributes.TryGetValue(instance, out consumed);
            foreach (XAttribute attr in el.Attributes())
            {
                if (attr.IsNamespaceDeclaration || XamlNames.IsX(attr.Name.Namespace) || XamlNames.IsIgnorable(attr.Name.Namespace))
                    continue;
                if (consumed != null && attr.Name.Namespace == XNamespace.None && consumed.Contains(attr.Name.LocalName))
                    continue;
                try
                {
                    ApplyAttribute(instance, el, attr, ctx, node);
                }
                catch (DeferredReference)
                {
                    ctx.Fixups.Add(() => ApplyAttribute(instance, el, attr, ctx, node));
                }
                catch (Exception e) when (!(e is XamlParseException) && !Strict)
                {
                    Warn(ctx, attr, $"Cannot set {attr.Name.LocalName}=\"{attr.Value}\" on {instance.GetType().Name}", e);
                }
            }
        }

        static void ApplyAttribute(object instance, XElement el, XAttribute attr, Context ctx, Node node)
        {
            string local = attr.Name.LocalName;
            string raw = attr.Value;
            int dot = local.LastIndexOf('.');
            if (dot > 0)
            {
                XNamespace ownerNs = attr.Name.Namespace == XNamespace.None ? el.GetDefaultNamespace() : attr.Name.Namespace;
                string ownerName = local.Substring(0, dot);
                string prop = local.Substring(dot + 1);
                Type owner = XamlTypeResolver.Resolve(ownerNs, ownerName, ctx.LocalAssembly, false, null);
                if (owner == null)
                {
                    Warn(ctx, attr, $"Type {ownerName} of attached property {local} not found");
                    return;
                }
                PropertyTarget attached = owner.IsInstanceOfType(instance) ? FindProperty(instance.GetType(), prop) : null;
                attached = attached ?? FindAttached(owner, prop);
                if (attached == null)
                {
                    Warn(ctx, attr, $"No attached property {local}");
                    return;
                }
                SetTarget(instance, attached, EvaluateAttributeValue(raw, instance, attached, el, ctx, node), attr, ctx);
                return;
            }

            EventInfo ev = FindEvent(instance.GetType(), local);
            if (ev != null && !MarkupExpression.IsMarkup(raw))
            {
                HookEvent(instance, ev, raw.Trim(), ctx, attr);
                return;
            }
            PropertyTarget target = FindProperty(instance.GetType(), local);
            if (target == null)
            {
                // An attribute that names no member gives only a warning, and the remaining
                // attributes are still applied. Xamarin.Forms throws a XamlParseException for a
                // property, bindable property or event it cannot find.
                Warn(ctx, attr, $"No property, bindable property, or event named {local} on {instance.GetType().FullName}");
                return;
            }
            if (!MarkupExpression.IsMarkup(raw))
            {
                if (target.Type == typeof(BindableProperty))
                {
                    // Setter/Trigger Property="TextColor": a bindable property of the enclosing Style's or Trigger's TargetType.
                    BindableProperty bp = ResolveBindablePropertyName(raw.Trim(), el, ctx, node);
                    if (bp == null)
                        Warn(ctx, attr, $"Bindable property {raw} not found");
                    else
                        SetTarget(instance, target, bp, attr, ctx);
                    return;
                }
                if (local == "Value" && target.Type == typeof(object) && instance.GetType().GetProperty("Property")?.GetValue(instance) is BindableProperty valueOf)
                {
                    // Setter Value="Red": converted to the type of the property it sets.
                    object v = XamlValueConverter.Convert(raw, valueOf.ReturnType, valueOf.DeclaringType.GetProperty(valueOf.PropertyName), n => ResolveTypeName(n, el, ctx), valueOf.DeclaringType);
                    SetTarget(instance, target, v == XamlValueConverter.Failed ? raw : v, attr, ctx);
                    return;
                }
            }
            SetTarget(instance, target, EvaluateAttributeValue(raw, instance, target, el, ctx, node), attr, ctx);
        }

        static BindableProperty ResolveBindablePropertyName(string name, XElement el, Context ctx, Node node)
        {
            Type owner = null;
            int dot = name.LastIndexOf('.');
            if (dot > 0)
            {
                owner = ResolveTypeName(name.Substring(0, dot), el, ctx);
                name = name.Substring(dot + 1);
            }
            for (Node n = node; n != null && owner == null; n = n.Parent)
                owner = n.Instance?.GetType().GetProperty("TargetType", BindingFlags.Public | BindingFlags.Instance)?.GetValue(n.Instance) as Type;
            if (owner == null)
                return null;
            for (Type t = owner; t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name + "Property", AnyStatic);
                if (f != null && typeof(BindableProperty).IsAssignableFrom(f.FieldType))
                    return (BindableProperty)f.GetValue(null);
            }
            return null;
        }

        static object EvaluateAttributeValue(string raw, object instance, PropertyTarget target, XElement el, Context ctx, Node node)
        {
            if (raw.StartsWith("{}", StringComparison.Ordinal))
                return raw.Substring(2);
            if (!MarkupExpression.IsMarkup(raw))
                return raw;
            MarkupExpression m;
            try
            {
                m = MarkupExpression.Parse(raw);
            }
            catch (FormatException e)
            {
                Warn(ctx, el, e.Message);
                return NoValue;
            }
            return EvaluateMarkup(m, ctx, node, el, instance, target);
        }

        static void ApplyPropertyElement(object instance, XElement ce, Context ctx, Node node)
        {
            string full = ce.Name.LocalName;
            int dot = full.LastIndexOf('.');
            string ownerName = full.Substring(0, dot);
            string prop = full.Substring(dot + 1);
            Type owner = XamlTypeResolver.Resolve(ce.Name.Namespace, ownerName, ctx.LocalAssembly, false, null);
            PropertyTarget target = null;
            if (owner != null && !owner.IsInstanceOfType(instance))
                target = FindAttached(owner, prop);
            target = target ?? FindProperty(instance.GetType(), prop);
            if (target == null)
            {
                Warn(ctx, ce, $"No property {prop} on {instance.GetType().FullName} for <{full}>");
                return;
            }

            var values = new List<KeyValuePair<object, XElement>>();
            foreach (XNode n in ce.Nodes())
            {
                if (n is XElement child)
                {
                    if (XamlNames.IsIgnorable(child.Name.Namespace))
                        continue;
                    object v = CreateElement(child, ctx, node);
                    if (v != NoValue)
                        values.Add(new KeyValuePair<object, XElement>(v, child));
                }
                else if (n is XText t && t.Value.Trim().Length > 0)
                {
                    values.Add(new KeyValuePair<object, XElement>(t.Value.Trim(), ce));
                }
            }
            if (values.Count > 0)
                AssignValues(instance, target, values, ce, ctx, node);
        }

        static void AddContent(object instance, object value, XElement valueEl, Context ctx, Node node)
        {
            if (instance is ResourceDictionary rd)
            {
                AddToResourceDictionary(rd, value, valueEl, ctx);
                return;
            }
            string cp = ContentPropertyName(instance.GetType());
            PropertyTarget target = cp != null ? FindProperty(instance.GetType(), cp) : null;
            if (target != null)
            {
                AssignValues(instance, target, new List<KeyValuePair<object, XElement>> { new KeyValuePair<object, XElement>(value, valueEl) }, valueEl, ctx, node);
                return;
            }
            if (instance is IList || FindAdd(instance, value) != null)
            {
                AddToCollection(instance, value, valueEl, ctx);
                return;
            }
            Warn(ctx, valueEl, $"{instance.GetType().Name} has no content property for <{valueEl.Name.LocalName}>");
        }

        static void AssignValues(object instance, PropertyTarget target, List<KeyValuePair<object, XElement>> values, XElement where, Context ctx, Node node)
        {
            Type pt = target.Type;
            object current = GetCurrent(instance, target);
            bool isDictionary = typeof(ResourceDictionary).IsAssignableFrom(pt);

            if (values.Count == 1)
            {
                object v = values[0].Key;
                XElement vel = values[0].Value;
                if (isDictionary && !(v is ResourceDictionary))
                {
                    var dict = current as ResourceDictionary;
                    if (dict == null)
                    {
                        dict = new ResourceDictionary();
                        SetTarget(instance, target, dict, where, ctx);
                    }
                    AddToResourceDictionary(dict, v, vel, ctx);
                    return;
                }
                bool fits = v == null || pt.IsInstanceOfType(v) || v is BindingBase || v is IMarkupExtension;
                if (fits && target.CanWrite)
                {
                    SetTarget(instance, target, v, vel, ctx);
                    return;
                }
                if (current != null && !(current is string) && (current is IList || FindAdd(current, v) != null))
                {
                    AddToCollection(current, v, vel, ctx);
                    return;
                }
                SetTarget(instance, target, v, vel, ctx);
                return;
            }

            bool created = false;
            if (current == null && target.CanWrite)
            {
                current = isDictionary ? new ResourceDictionary() : XamlValueConverter.NewCollectionFor(pt);
                created = current != null;
            }
            if (current == null)
            {
                Warn(ctx, where, $"{target.Name} takes one value, {values.Count} given");
                SetTarget(instance, target, values[values.Count - 1].Key, values[values.Count - 1].Value, ctx);
                return;
            }
            foreach (KeyValuePair<object, XElement> kv in values)
                AddToCollection(current, kv.Key, kv.Value, ctx);
            if (created)
                SetTarget(instance, target, current, where, ctx);
        }

        static void AddToCollection(object collection, object item, XElement itemEl, Context ctx)
        {
            item = ProvideIfMarkup(item, ctx, itemEl, collection, null);
            if (item == NoValue)
                return;
            if (collection is ResourceDictionary rd)
            {
                AddToResourceDictionary(rd, item, itemEl, ctx);
                return;
            }
            MethodInfo add = FindAdd(collection, item);
            if (add != null)
            {
                add.Invoke(collection, new[] { item });
                return;
            }
            if (collection is IList list)
            {
                list.Add(item);
                return;
            }
            Warn(ctx, itemEl, $"Cannot add {item?.GetType().Name ?? "null"} to {collection.GetType().Name}");
        }

        static MethodInfo FindAdd(object collection, object item)
        {
            if (collection == null)
                return null;
            IEnumerable<MethodInfo> methods = collection.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Concat(collection.GetType().GetInterfaces().SelectMany(i => i.GetMethods()));
            foreach (MethodInfo m in methods)
            {
                if (m.Name != "Add")
                    continue;
                ParameterInfo[] ps = m.GetParameters();
                if (ps.Length != 1)
                    continue;
                Type p = ps[0].ParameterType;
                if (item == null ? !p.IsValueType : p.IsInstanceOfType(item))
                    return m;
            }
            return null;
        }

        static void AddToResourceDictionary(ResourceDictionary rd, object value, XElement valueEl, Context ctx)
        {
            value = ProvideIfMarkup(value, ctx, valueEl, rd, null);
            if (value == NoValue)
                return;
            string key = XAttr(valueEl, "Key");
            if (key != null)
            {
                try
                {
                    rd.Add(key, value);
                }
                catch (ArgumentException e)
                {
                    // Xamarin.Forms' ResourceDictionary.Add throws an ArgumentException on a
                    // repeated key, and the load fails. Here that exception is caught, the first
                    // value stays in the dictionary, and only a warning is written.
                    Warn(ctx, valueEl, $"Resource key {key} given twice", e);
                }
                return;
            }
            if (value is ResourceDictionary merged)
            {
                object list = rd.GetType().GetProperty("MergedDictionaries")?.GetValue(rd);
                MethodInfo add = FindAdd(list, merged);
                if (add != null)
                {
                    add.Invoke(list, new object[] { merged });
                    return;
                }
            }
            MethodInfo implicitAdd = rd.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(m => m.Name == "Add" && m.GetParameters().Length == 1 && value != null && m.GetParameters()[0].ParameterType.IsInstanceOfType(value));
            if (implicitAdd != null)
            {
                implicitAdd.Invoke(rd, new[] { value });
                return;
            }
            Warn(ctx, valueEl, $"Resource <{valueEl.Name.LocalName}> has no x:Key");
        }

        static object GetCurrent(object instance, PropertyTarget target)
        {
            try
            {
                if (target.Clr != null && target.Clr.GetMethod != null && target.Clr.GetIndexParameters().Length == 0)
                    return target.Clr.GetValue(instance);
                if (target.Bp != null && instance is BindableObject bo)
                    return bo.GetValue(target.Bp);
                if (target.AttachedGetter != null)
                    return target.AttachedGetter.Invoke(null, new[] { instance });
            }
            catch (TargetInvocationException)
            {
            }
            return null;
        }

        static void SetTarget(object instance, PropertyTarget target, object value, IXmlLineInfo where, Context ctx)
        {
            if (value == NoValue)
                return;
            value = ProvideIfMarkup(value, ctx, where as XElement ?? (where as XAttribute)?.Parent, instance, target);
            if (value == NoValue)
                return;
            Type pt = target.Type;
            if (value is BindingBase binding && !typeof(BindingBase).IsAssignableFrom(pt))
            {
                if (target.Bp != null && instance is BindableObject bindable)
                    bindable.SetBinding(target.Bp, binding);
                else
                    Warn(ctx, where, $"{target.Name} of {instance.GetType().Name} is not a bindable property: cannot bind it");
                return;
            }
            XElement context = where as XElement ?? (where as XAttribute)?.Parent;
            object converted = XamlValueConverter.Convert(value, pt, target.ConverterMember, n => ResolveTypeName(n, context, ctx), instance.GetType());
            if (converted == XamlValueConverter.Failed)
            {
                Warn(ctx, where, $"Cannot convert '{value}' to {pt.Name} for {instance.GetType().Name}.{target.Name}");
                return;
            }
            if (target.Bp != null && !target.Bp.IsReadOnly && instance is BindableObject bo)
            {
                bo.SetValue(target.Bp, converted);
                return;
            }
            if (target.Clr?.SetMethod != null)
            {
                target.Clr.SetValue(instance, converted);
                return;
            }
            if (target.AttachedSetter != null)
            {
                target.AttachedSetter.Invoke(null, new[] { instance, converted });
                return;
            }
            Warn(ctx, where, $"{instance.GetType().Name}.{target.Name} is read-only");
        }

        static object ProvideIfMarkup(object value, Context ctx, XElement el, object targetObject, PropertyTarget target)
        {
            if (value is IMarkupExtension ext)
            {
                try
                {
                    return ext.ProvideValue(new XamlServiceProvider(ctx, el, targetObject, target?.ServiceTarget));
                }
                catch (Exception e) when (!(e is XamlParseException) && !(e is DeferredReference) && !Strict)
                {
                    Warn(ctx, el, $"{value.GetType().Name}.ProvideValue failed", e);
                    return NoValue;
                }
            }
            return value;
        }

        // ------------------------------------------------------------------ names

        static void RegisterName(XElement el, object instance, Context ctx)
        {
            string name = XAttr(el, "Name");
            if (string.IsNullOrWhiteSpace(name))
                return;
            name = name.Trim();
            // Xamarin.Forms' NameScope.RegisterName throws an ArgumentException when a name is
            // already registered in the scope. Register here just overwrites the earlier entry
            // (its native call's TargetInvocationException is swallowed). So a repeated x:Name
            // only warns, and later lookups find the last element given that name.
            if (!ctx.Scope.Register(name, instance))
                Warn(ctx, el, $"x:Name {name} given twice in one name scope");
            if (instance == null)
                return;
            // As Xamarin.Forms does: an element's StyleId defaults to its x:Name.
            PropertyInfo styleId = instance.GetType().GetProperty("StyleId", BindingFlags.Public | BindingFlags.Instance);
            if (styleId != null && styleId.PropertyType == typeof(string) && styleId.CanWrite && styleId.GetValue(instance) == null)
                styleId.SetValue(instance, name);
            if (ctx.InTemplate)
                return;
            for (Type t = ctx.Root.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, AnyInstance);
                if (f == null)
                    continue;
                if (f.FieldType.IsInstanceOfType(instance))
                    f.SetValue(ctx.Root, instance);
                else
                    Warn(ctx, el, $"Field {name} is a {f.FieldType.Name}, the element a {instance.GetType().Name}");
                return;
            }
        }

        static void AttachNativeScope(object instance, NameScope scope)
        {
            if (!(instance is BindableObject))
                return;
            Type t = typeof(BindableObject).Assembly.GetType("Xamarin.Forms.Internals.NameScope", false);
            MethodInfo set = t?.GetMethod("SetNameScope", BindingFlags.Public | BindingFlags.Static);
            if (set == null || t.GetConstructor(Type.EmptyTypes) == null)
                return;
            try
            {
                object native = Activator.CreateInstance(t);
                set.Invoke(null, new[] { instance, native });
                scope.Native = native;
            }
            catch (Exception)
            {
            }
        }

        // ------------------------------------------------------------------ members

        static PropertyTarget FindProperty(Type type, string name)
        {
            BindableProperty bp = null;
            PropertyInfo clr = null;
            for (Type t = type; t != null && bp == null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name + "Property", AnyStatic);
                if (f != null && typeof(BindableProperty).IsAssignableFrom(f.FieldType))
                    bp = (BindableProperty)f.GetValue(null);
            }
            for (Type t = type; t != null && clr == null; t = t.BaseType)
                clr = t.GetProperties(AnyInstance).FirstOrDefault(p => p.Name == name && p.GetIndexParameters().Length == 0);
            if (bp == null && clr == null)
                return null;
            return new PropertyTarget { Name = name, Bp = bp, Clr = clr };
        }

        static PropertyTarget FindAttached(Type owner, string name)
        {
            BindableProperty bp = null;
            for (Type t = owner; t != null && bp == null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name + "Property", AnyStatic);
                if (f != null && typeof(BindableProperty).IsAssignableFrom(f.FieldType))
                    bp = (BindableProperty)f.GetValue(null);
            }
            MethodInfo getter = owner.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)
                .FirstOrDefault(m => m.Name == "Get" + name && m.GetParameters().Length == 1);
            MethodInfo setter = owner.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)
                .FirstOrDefault(m => m.Name == "Set" + name && m.GetParameters().Length == 2);
            if (bp == null && setter == null)
                return null;
            return new PropertyTarget { Name = owner.Name + "." + name, Bp = bp, AttachedGetter = getter, AttachedSetter = bp == null ? setter : null };
        }

        static EventInfo FindEvent(Type type, string name)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                EventInfo e = t.GetEvent(name, AnyInstance);
                if (e != null)
                    return e;
            }
            return null;
        }

        static void HookEvent(object instance, EventInfo ev, string handlerName, Context ctx, IXmlLineInfo where)
        {
            object root = ctx.Root;
            for (Type t = root.GetType(); t != null; t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(AnyInstance | BindingFlags.Static))
                {
                    if (m.Name != handlerName)
                        continue;
                    Delegate d = m.IsStatic
                        ? Delegate.CreateDelegate(ev.EventHandlerType, m, false)
                        : Delegate.CreateDelegate(ev.EventHandlerType, root, m, false);
                    if (d == null)
                        continue;
                    ev.GetAddMethod(true).Invoke(instance, new object[] { d });
                    return;
                }
            }
            // When no method on the root or its base types matches the handler name and the
            // event's delegate type, the event stays unhooked and a warning is written.
            // Xamarin.Forms throws a XamlParseException for a missing or mismatched handler.
            Warn(ctx, where, $"No method {handlerName} on {root.GetType().FullName} fits the event {ev.Name} ({ev.EventHandlerType.Name})");
        }

        static readonly Dictionary<Type, string> s_contentProperties = new Dictionary<Type, string>();

        static string ContentPropertyName(Type type)
        {
            lock (s_contentProperties)
            {
                string cached;
                if (s_contentProperties.TryGetValue(type, out cached))
                    return cached;
            }
            string name = null;
            foreach (object attr in type.GetCustomAttributes(true))
            {
                if (attr.GetType().Name == "ContentPropertyAttribute")
                {
                    name = attr.GetType().GetProperty("Name")?.GetValue(attr) as string;
                    if (name != null)
                        break;
                }
            }
            if (name == null)
            {
                // The stand-in may lack the attribute on a container: the names Xamarin.Forms uses.
                foreach (string candidate in new[] { "Children", "Content", "View" })
                {
                    if (FindProperty(type, candidate) != null)
                    {
                        name = candidate;
                        break;
                    }
                }
            }
            lock (s_contentProperties)
                s_contentProperties[type] = name;
            return name;
        }

        // ------------------------------------------------------------------ x: elements, OnPlatform/OnIdiom elements, templates

        static object CreateXElement(XElement el, Context ctx, Node parent)
        {
            string local = el.Name.LocalName;
            switch (local)
            {
                case "Null":
                    return null;
                case "Static":
                    return StaticMember(XAttr(el, "Member") ?? el.Attribute("Member")?.Value ?? el.Value, el, ctx);
                case "Type":
                    return ResolveTypeName(el.Attribute("TypeName")?.Value ?? el.Value, el, ctx) ?? NoValue;
                case "Reference":
                    {
                        string name = (el.Attribute("Name")?.Value ?? el.Value).Trim();
                        object v;
                        if (ctx.Scope.TryFind(name, out v))
                            return v;
                        Warn(ctx, el, $"x:Reference {name} not found");
                        return NoValue;
                    }
                case "Array":
                    {
                        string typeAttr = el.Attribute("Type")?.Value;
                        Type itemType = typeof(object);
                        if (typeAttr != null)
                        {
                            object t = MarkupExpression.IsMarkup(typeAttr) ? EvaluateMarkup(MarkupExpression.Parse(typeAttr), ctx, parent, el, null, null) : ResolveTypeName(typeAttr, el, ctx);
                            itemType = t as Type ?? typeof(object);
                        }
                        var items = new List<object>();
                        foreach (XElement child in el.Elements())
                        {
                            object v = CreateElement(child, ctx, parent);
                            if (v != NoValue)
                                items.Add(XamlValueConverter.Convert(v, itemType, null, null));
                        }
                        Array array = Array.CreateInstance(itemType, items.Count);
                        for (int i = 0; i < items.Count; i++)
                            array.SetValue(items[i] == XamlValueConverter.Failed ? null : items[i], i);
                        RegisterName(el, array, ctx);
                        return array;
                    }
            }
            Type xt = XamlTypeResolver.XType(local);
            if (xt != null)
            {
                string text = el.Value;
                object v = xt == typeof(string) ? text : XamlValueConverter.Convert(text.Trim(), xt, null, n => ResolveTypeName(n, el, ctx));
                if (v == XamlValueConverter.Failed)
                {
                    Warn(ctx, el, $"Cannot convert '{text}' to x:{local}");
                    return NoValue;
                }
                RegisterName(el, v, ctx);
                return v;
            }
            Warn(ctx, el, $"x:{local} is not supported");
            return NoValue;
        }

        static object CreateOnElement(XElement el, Context ctx, Node parent, bool platform)
        {
            Type[] args = TypeArguments(el, ctx);
            Type valueType = args != null && args.Length == 1 ? args[0] : typeof(object);
            string want = platform ? RuntimePlatform() : RuntimeIdiom();
            object chosen = NoValue;
            object fallback = NoValue;
            var node = new Node(null, parent, el);

            foreach (XAttribute a in el.Attributes())
            {
                if (a.IsNamespaceDeclaration || a.Name.Namespace != XNamespace.None)
                    continue;
                if (a.Name.LocalName.Equals(want, StringComparison.OrdinalIgnoreCase))
                    chosen = EvaluateAttributeValue(a.Value, null, null, el, ctx, node);
                else if (a.Name.LocalName == "Default")
                    fallback = EvaluateAttributeValue(a.Value, null, null, el, ctx, node);
            }
            foreach (XElement child in el.Elements())
            {
                string ln = child.Name.LocalName;
                if (ln == "On")
                {
                    string[] platforms = (child.Attribute(platform ? "Platform" : "Idiom")?.Value ?? child.Attribute("Platform")?.Value ?? "")
                        .Split(',').Select(p => p.Trim()).ToArray();
                    if (chosen == NoValue && platforms.Any(p => p.Equals(want, StringComparison.OrdinalIgnoreCase)))
                        chosen = OnValue(child, ctx, node);
                }
                else if (ln.Contains("."))
                {
                    string prop = ln.Substring(ln.LastIndexOf('.') + 1);
                    if (prop.Equals(want, StringComparison.OrdinalIgnoreCase) && chosen == NoValue)
                        chosen = FirstValue(child, ctx, node);
                    else if (prop == "Default")
                        fallback = FirstValue(child, ctx, node);
                }
            }
            if (chosen == NoValue)
                chosen = fallback;
            if (chosen == NoValue)
                chosen = valueType.IsValueType ? Activator.CreateInstance(valueType) : null;
            if (valueType != typeof(object) && chosen != null)
            {
                object converted = XamlValueConverter.Convert(chosen, valueType, null, n => ResolveTypeName(n, el, ctx));
                if (converted == XamlValueConverter.Failed)
                {
                    Warn(ctx, el, $"Cannot convert '{chosen}' to {valueType.Name}");
                    return NoValue;
                }
                chosen = converted;
            }
            return chosen;
        }

        static object OnValue(XElement on, Context ctx, Node node)
        {
            XAttribute value = on.Attribute("Value");
            if (value != null)
                return EvaluateAttributeValue(value.Value, null, null, on, ctx, node);
            XElement prop = on.Elements().FirstOrDefault(e => e.Name.LocalName.EndsWith(".Value", StringComparison.Ordinal));
            return FirstValue(prop ?? on, ctx, node);
        }

        static object FirstValue(XElement holder, Context ctx, Node node)
        {
            XElement first = holder.Elements().FirstOrDefault();
            if (first != null)
                return CreateElement(first, ctx, node);
            string text = holder.Value.Trim();
            return text.Length > 0 ? text : NoValue;
        }

        static object CreateTemplate(Type type, XElement el, Context ctx, Node parent)
        {
            XElement content = el.Elements().FirstOrDefault(e => !e.Name.LocalName.Contains(".") && !XamlNames.IsX(e.Name.Namespace) && !XamlNames.IsIgnorable(e.Name.Namespace));
            var templateNode = new Node(null, parent, el);
            NameScope outer = ctx.Scope;
            Func<object> factory = () =>
            {
                if (content == null)
                    return null;
                var tctx = new Context
                {
                    Root = ctx.Root,
                    LocalAssembly = ctx.LocalAssembly,
                    Scope = new NameScope(outer),
                    InTemplate = true,
                    Source = ctx.Source,
                };
                object made = CreateElement(content, tctx, templateNode);
                RunFixups(tctx);
                if (made == NoValue)
                    return null;
                AttachNativeScope(made, tctx.Scope);
                return made;
            };
            object template = type.GetConstructor(new[] { typeof(Func<object>) }).Invoke(new object[] { factory });
            templateNode.Instance = template;
            RegisterName(el, template, ctx);
            ApplyAttributes(template, el, ctx, templateNode);
            foreach (XElement pe in el.Elements().Where(e => e.Name.LocalName.Contains(".")))
                ApplyPropertyElement(template, pe, ctx, templateNode);
            return template;
        }

        // ------------------------------------------------------------------ markup extensions

        static object EvaluateMarkup(MarkupExpression m, Context ctx, Node node, XElement el, object targetObject, PropertyTarget target)
        {
            int colon = m.TypeName.IndexOf(':');
            string prefix = colon >= 0 ? m.TypeName.Substring(0, colon) : "";
            string name = colon >= 0 ? m.TypeName.Substring(colon + 1) : m.TypeName;
            XNamespace ns = prefix.Length == 0 ? el.GetDefaultNamespace() : el.GetNamespaceOfPrefix(prefix);
            if (ns == null)
            {
                Warn(ctx, el, $"Unknown xmlns prefix {prefix} in {m}");
                return NoValue;
            }
            if (name.EndsWith("Extension", StringComparison.Ordinal) && (XamlNames.IsX(ns) || ns.NamespaceName == XamlNames.Forms))
                name = name.Substring(0, name.Length - "Extension".Length);

            if (XamlNames.IsX(ns))
            {
                switch (name)
                {
                    case "Null":
                        return null;
                    case "Static":
                        return StaticMember(ArgString(m, "Member", ctx, node, el, targetObject, target), el, ctx);
                    case "Type":
                        return ResolveTypeName(ArgString(m, "TypeName", ctx, node, el, targetObject, target), el, ctx) ?? NoValue;
                    case "Reference":
                        {
                            string refName = ArgString(m, "Name", ctx, node, el, targetObject, target)?.Trim();
                            object v;
                            if (refName != null && ctx.Scope.TryFind(refName, out v))
                                return v;
                            // An x:Reference whose name is not yet registered throws
                            // DeferredReference. ApplyAttributes catches it and queues the whole
                            // attribute as a fixup. If the name is still missing when RunFixups
                            // runs, only a warning results. Xamarin.Forms' ReferenceExtension
                            // throws a XamlParseException when it cannot find the referenced
                            // object.
                            throw new DeferredReference(refName);
                        }
                }
            }
            else if (ns.NamespaceName == XamlNames.Forms)
            {
                switch (name)
                {
                    case "Binding":
                        return MakeBinding(m, ctx, node, el, targetObject, target);
                    case "StaticResource":
                        return StaticResource(ArgString(m, "Key", ctx, node, el, targetObject, target), ctx, node, el);
                    case "DynamicResource":
                        {
                            string key = ArgString(m, "Key", ctx, node, el, targetObject, target);
                            MethodInfo setDynamic = targetObject?.GetType().GetMethod("SetDynamicResource", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(BindableProperty), typeof(string) }, null);
                            if (setDynamic != null && target?.Bp != null)
                            {
                                setDynamic.Invoke(targetObject, new object[] { target.Bp, key });
                                return NoValue;
                            }
                            return StaticResource(key, ctx, node, el);
                        }
                    case "OnPlatform":
                        return OnMarkup(m, RuntimePlatform(), ctx, node, el, targetObject, target);
                    case "OnIdiom":
                        return OnMarkup(m, RuntimeIdiom(), ctx, node, el, targetObject, target);
                }
            }

            Type type = XamlTypeResolver.Resolve(ns, name, ctx.LocalAssembly, true, null);
            if (type == null)
            {
                Warn(ctx, el, $"Markup extension {m.TypeName} not found (xmlns {ns.NamespaceName})");
                return NoValue;
            }
            return CustomMarkup(type, m, ctx, node, el, targetObject, target);
        }

        static object ArgValue(MarkupArgument a, Context ctx, Node node, XElement el, object targetObject, PropertyTarget target)
        {
            if (a.Value is MarkupExpression nested)
                return EvaluateMarkup(nested, ctx, node, el, targetObject, target);
            return a.Value;
        }

        static string ArgString(MarkupExpression m, string name, Context ctx, Node node, XElement el, object targetObject, PropertyTarget target)
        {
            MarkupArgument a = m.Arguments.FirstOrDefault(x => x.Name == name) ?? m.Arguments.FirstOrDefault(x => x.Name == null);
            if (a == null)
                return null;
            object v = ArgValue(a, ctx, node, el, targetObject, target);
            return v as string ?? v?.ToString();
        }

        static object MakeBinding(MarkupExpression m, Context ctx, Node node, XElement el, object targetObject, PropertyTarget target)
        {
            string path = null;
            BindingMode mode = BindingMode.Default;
            IValueConverter converter = null;
            object converterParameter = null;
            string stringFormat = null;
            object source = null;
            var others = new List<KeyValuePair<string, object>>();
            foreach (MarkupArgument a in m.Arguments)
            {
                object v = ArgValue(a, ctx, node, el, targetObject, target);
                if (v == NoValue)
                    continue;
                switch (a.Name)
                {
                    case null:
                    case "Path":
                        path = v as string;
                        break;
                    case "Mode":
                        mode = v is BindingMode bm ? bm : (BindingMode)Enum.Parse(typeof(BindingMode), v.ToString().Trim(), true);
                        break;
                    case "Converter":
                        converter = v as IValueConverter;
                        if (converter == null && v != null)
                            Warn(ctx, el, $"Converter {v} is not an IValueConverter");
                        break;
                    case "ConverterParameter":
                        converterParameter = v;
                        break;
                    case "StringFormat":
                        stringFormat = v as string;
                        break;
                    case "Source":
                        source = v;
                        break;
                    default:
                        others.Add(new KeyValuePair<string, object>(a.Name, v));
                        break;
                }
            }
            var binding = new Binding(string.IsNullOrWhiteSpace(path) ? "." : path.Trim(), mode, converter, converterParameter, stringFormat, source);
            foreach (KeyValuePair<string, object> kv in others)
            {
                PropertyTarget p = FindProperty(typeof(Binding), kv.Key);
                if (p == null)
                    Warn(ctx, el, $"Binding has no {kv.Key}");
                else
                    SetTarget(binding, p, kv.Value, el, ctx);
            }
            return binding;
        }

        static object StaticResource(string key, Context ctx, Node node, XElement el)
        {
            if (key == null)
            {
                Warn(ctx, el, "StaticResource without a key");
                return NoValue;
            }
            key = key.Trim();
            object value;
            for (Node n = node; n != null; n = n.Parent)
            {
                if (n.Instance is ResourceDictionary rd && rd.TryGetValue(key, out value))
                    return value;
                if (n.Instance != null)
                {
                    PropertyInfo resources = n.Instance.GetType().GetProperty("Resources", BindingFlags.Public | BindingFlags.Instance);
                    if (resources != null && typeof(ResourceDictionary).IsAssignableFrom(resources.PropertyType) && resources.GetIndexParameters().Length == 0)
                    {
                        var dict = resources.GetValue(n.Instance) as ResourceDictionary;
                        if (dict != null && dict.TryGetValue(key, out value))
                            return value;
                    }
                }
            }
            Type app = typeof(BindableObject).Assembly.GetType("Xamarin.Forms.Application", false);
            object current = app?.GetProperty("Current", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
            var appResources = current?.GetType().GetProperty("Resources", BindingFlags.Public | BindingFlags.Instance)?.GetValue(current) as ResourceDictionary;
            if (appResources != null && appResources.TryGetValue(key, out value))
                return value;
            // A missing key leaves the property unset, because NoValue makes SetTarget return
            // without assigning. Xamarin.Forms throws a XamlParseException for a StaticResource
            // key that no enclosing or application dictionary holds.
            Warn(ctx, el, $"StaticResource not found for key {key}");
            return NoValue;
        }

        static object OnMarkup(MarkupExpression m, string want, Context ctx, Node node, XElement el, object targetObject, PropertyTarget target)
        {
            MarkupArgument chosen = m.Arguments.FirstOrDefault(a => a.Name != null && a.Name.Equals(want, StringComparison.OrdinalIgnoreCase))
                ?? m.Arguments.FirstOrDefault(a => a.Name == "Default")
                ?? m.Arguments.FirstOrDefault(a => a.Name == null);
            if (chosen == null)
                return NoValue;
            object value = ArgValue(chosen, ctx, node, el, targetObject, target);
            MarkupArgument conv = m.Arguments.FirstOrDefault(a => a.Name == "Converter");
            if (conv != null && ArgValue(conv, ctx, node, el, targetObject, target) is IValueConverter converter)
            {
                MarkupArgument param = m.Arguments.FirstOrDefault(a => a.Name == "ConverterParameter");
                object p = param == null ? null : ArgValue(param, ctx, node, el, targetObject, target);
                value = converter.Convert(value, target?.Type ?? typeof(object), p, CultureInfo.CurrentUICulture);
            }
            return value;
        }

        static object CustomMarkup(Type type, MarkupExpression m, Context ctx, Node node, XElement el, object targetObject, PropertyTarget target)
        {
            object ext;
            try
            {
                ext = Activator.CreateInstance(type, true);
            }
            catch (Exception e)
            {
                Warn(ctx, el, $"Cannot create markup extension {type.FullName}", e);
                return NoValue;
            }
            foreach (MarkupArgument a in m.Arguments)
            {
                string propName = a.Name ?? ContentPropertyName(type);
                PropertyTarget p = propName == null ? null : FindProperty(type, propName);
                if (p == null)
                {
                    Warn(ctx, el, $"{type.Name} has no property {a.Name ?? "for a positional value"}");
                    continue;
                }
                SetTarget(ext, p, ArgValue(a, ctx, node, el, ext, p), el, ctx);
            }
            var services = new XamlServiceProvider(ctx, el, targetObject, target?.ServiceTarget);
            if (ext is IMarkupExtension me)
                return me.ProvideValue(services);
            MethodInfo provide = type.GetMethod("ProvideValue", new[] { typeof(IServiceProvider) });
            if (provide != null)
                return provide.Invoke(ext, new object[] { services });
            return ext;
        }

        static object StaticMember(string qualified, XElement el, Context ctx)
        {
            if (string.IsNullOrWhiteSpace(qualified))
            {
                Warn(ctx, el, "x:Static without a member");
                return NoValue;
            }
            qualified = qualified.Trim();
            int dot = qualified.LastIndexOf('.');
            if (dot <= 0)
            {
                Warn(ctx, el, $"x:Static {qualified}: Type.Member expected");
                return NoValue;
            }
            Type type = ResolveTypeName(qualified.Substring(0, dot), el, ctx);
            string member = qualified.Substring(dot + 1);
            if (type == null)
            {
                Warn(ctx, el, $"x:Static: type of {qualified} not found");
                return NoValue;
            }
            const BindingFlags flags = BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy;
            FieldInfo f = type.GetField(member, flags);
            if (f != null)
                return f.GetValue(null);
            PropertyInfo p = type.GetProperty(member, flags);
            if (p != null)
                return p.GetValue(null);
            Warn(ctx, el, $"x:Static: {type.Name} has no static {member}");
            return NoValue;
        }

        // ------------------------------------------------------------------ helpers

        static Type ResolveTypeName(string qualified, XElement context, Context ctx)
        {
            if (string.IsNullOrWhiteSpace(qualified) || context == null)
                return null;
            return XamlTypeResolver.ResolvePrefixed(qualified, context, ctx.LocalAssembly);
        }

        static Type[] TypeArguments(XElement el, Context ctx)
        {
            string args = XAttr(el, "TypeArguments");
            if (string.IsNullOrWhiteSpace(args))
                return null;
            var types = new List<Type>();
            foreach (string a in args.Split(','))
            {
                Type t = ResolveTypeName(a.Trim(), el, ctx);
                if (t == null)
                {
                    Warn(ctx, el, $"x:TypeArguments: type {a.Trim()} not found");
                    return null;
                }
                types.Add(t);
            }
            return types.ToArray();
        }

        static string XAttr(XElement el, string local)
        {
            XAttribute a = el.Attribute(XName.Get(local, XamlNames.X2009)) ?? el.Attribute(XName.Get(local, XamlNames.X2006));
            return a?.Value;
        }

        static string RuntimePlatform() => DeviceValue("RuntimePlatform") ?? "Android";

        static string RuntimeIdiom()
        {
            string idiom = DeviceValue("Idiom");
            return string.IsNullOrEmpty(idiom) || idiom == "Unsupported" ? "Phone" : idiom;
        }

        static string DeviceValue(string property)
        {
            try
            {
                Type device = typeof(BindableObject).Assembly.GetType("Xamarin.Forms.Device", false);
                return device?.GetProperty(property, BindingFlags.Public | BindingFlags.Static)?.GetValue(null)?.ToString();
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
