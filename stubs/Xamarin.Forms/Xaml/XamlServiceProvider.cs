// Stands in for Xamarin.Forms.Xaml.Internals.XamlServiceProvider: the services a markup extension's ProvideValue gets (target, root object, type resolver, references, line info).
using System;
using System.Xml;
using System.Xml.Linq;

namespace Xamarin.Forms.Xaml.Internals
{
    /// <summary>
    /// GetService returns this object for any interface it implements and null otherwise. Resolve
    /// throws XamlParseException where TryResolve, which resolves prefixed names against the
    /// element and the local assembly, returns false.
    /// </summary>
    internal sealed class XamlServiceProvider : IServiceProvider, IProvideValueTarget, IRootObjectProvider, IXamlTypeResolver, IReferenceProvider, IXmlLineInfoProvider
    {
        readonly XamlBuilder.Context m_context;
        readonly XElement m_element;

        public XamlServiceProvider(XamlBuilder.Context context, XElement element, object targetObject, object targetProperty)
        {
            m_context = context;
            m_element = element;
            TargetObject = targetObject;
            TargetProperty = targetProperty;
        }

        public object TargetObject { get; }
        public object TargetProperty { get; }
        public object RootObject => m_context.Root;
        public IXmlLineInfo XmlLineInfo => m_element;

        public object GetService(Type serviceType)
        {
            if (serviceType != null && serviceType.IsInstanceOfType(this))
                return this;
            return null;
        }

        public Type Resolve(string qualifiedTypeName, IServiceProvider serviceProvider = null)
        {
            Type t;
            if (!TryResolve(qualifiedTypeName, out t))
                throw new XamlParseException("Cannot resolve type " + qualifiedTypeName, m_element);
            return t;
        }

        public bool TryResolve(string qualifiedTypeName, out Type type)
        {
            type = XamlTypeResolver.ResolvePrefixed(qualifiedTypeName, m_element, m_context.LocalAssembly);
            return type != null;
        }

        public object FindByName(string name) => m_context.Scope.Find(name);
    }
}
