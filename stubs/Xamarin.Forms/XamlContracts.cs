// Stands in for the Xamarin.Forms attributes the XAML loader reads on types: ContentPropertyAttribute (the markup extension interfaces and XamlCompilation live in Xaml/).
using System;

namespace Xamarin.Forms
{
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class ContentPropertyAttribute : Attribute
    {
        public ContentPropertyAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }
}
