// Stand-in for Xamarin.Forms.Platform.Android: Forms.Init, the activity that loads the Application, and renderers found through [assembly: ExportRenderer]; nothing is drawn.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Xamarin.Forms.Platform.Android;

namespace Xamarin.Forms
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : Attribute
    {
        public ExportRendererAttribute(Type handler, Type target)
        {
            Handler = handler;
            Target = target;
        }

        public Type Handler { get; }

        public Type Target { get; }
    }

    public static class Forms
    {
        public static bool IsInitialized { get; private set; }

        public static global::Android.Content.Context Context { get; private set; }

        public static void Init(global::Android.Content.Context activity, global::Android.OS.Bundle bundle)
        {
            Context = activity;
            // Xamarin.Forms' Init also sets up the device, its platform services and other global
            // state; here only the context is kept and the renderers exported by the assemblies in
            // the base folder are collected.
            Platform.Android.Platform.RegisterRenderers();
            IsInitialized = true;
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement)
        {
            OldElement = oldElement;
            NewElement = newElement;
        }

        public TElement OldElement { get; }

        public TElement NewElement { get; }
    }

    public interface IVisualElementRenderer
    {
        VisualElement Element { get; }

        global::Android.Views.View View { get; }

        void SetElement(VisualElement element);
    }

    public static class Platform
    {
        static readonly Dictionary<Type, Type> s_Renderers = new Dictionary<Type, Type>();
        static readonly Dictionary<VisualElement, IVisualElementRenderer> s_Created = new Dictionary<VisualElement, IVisualElementRenderer>();

        // The app's assemblies (as Android loads them) are read for their ExportRenderer attributes.
        internal static void RegisterRenderers()
        {
            foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
            {
                try
                {
                    Assembly assembly = Assembly.Load(new AssemblyName(Path.GetFileNameWithoutExtension(file)));
                    foreach (ExportRendererAttribute export in assembly.GetCustomAttributes<ExportRendererAttribute>())
                        s_Renderers[export.Handler] = export.Target;
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>The renderer of an element: created with the activity's context the first time, from the type exported for the element's type or the nearest base type; null when none is exported.</summary>
        public static IVisualElementRenderer GetRenderer(VisualElement element)
        {
            IVisualElementRenderer renderer;
            // Xamarin.Forms' GetRenderer only returns the renderer already attached to the
            // element, or null; this stub creates one and caches it on the first call.
            lock (s_Created)
            {
                if (s_Created.TryGetValue(element, out renderer))
                    return renderer;
                for (Type type = element.GetType(); type != null && renderer == null; type = type.BaseType)
                {
                    if (s_Renderers.TryGetValue(type, out Type rendererType))
                        renderer = (IVisualElementRenderer)Activator.CreateInstance(rendererType, Forms.Context);
                }
                if (renderer == null)
                    return null;
                s_Created[element] = renderer;
            }
            renderer.SetElement(element);
            return renderer;
        }
    }

    public abstract class VisualElementRenderer<TElement> : global::Android.Widget.FrameLayout, IVisualElementRenderer where TElement : VisualElement
    {
        protected VisualElementRenderer(global::Android.Content.Context context) : base(context)
        {
        }

        public TElement Element { get; private set; }

        VisualElement IVisualElementRenderer.Element => Element;

        public virtual global::Android.Views.View View => this;

        public void SetElement(VisualElement element)
        {
            TElement old = Element;
            Element = (TElement)element;
            OnElementChanged(new ElementChangedEventArgs<TElement>(old, Element));
        }

        protected virtual void OnElementChanged(ElementChangedEventArgs<TElement> e)
        {
        }
    }

    public class ViewRenderer<TView, TNativeView> : VisualElementRenderer<TView> where TView : View where TNativeView : global::Android.Views.View
    {
        public ViewRenderer(global::Android.Content.Context context) : base(context)
        {
        }

        public TNativeView Control { get; private set; }

        public override global::Android.Views.View View => (global::Android.Views.View)Control ?? this;

        protected void SetNativeControl(TNativeView control)
        {
            Control = control;
        }
    }

    public class FormsEditText : global::Android.Widget.EditText
    {
        public FormsEditText(global::Android.Content.Context context) : base(context)
        {
        }
    }

    public class FormsTextView : global::Android.Widget.TextView
    {
        public FormsTextView(global::Android.Content.Context context) : base(context)
        {
        }
    }

    public class EntryRenderer : ViewRenderer<Entry, FormsEditText>
    {
        public EntryRenderer(global::Android.Content.Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Entry> e)
        {
            // Only the element's Text at this moment is copied; the real EntryRenderer also keeps
            // the native text and the element's Text in step afterwards, which this stub does not.
            if (Control == null && e.NewElement != null)
                SetNativeControl(new FormsEditText(Context) { Text = e.NewElement.Text });
            base.OnElementChanged(e);
        }
    }

    public class LabelRenderer : ViewRenderer<Label, FormsTextView>
    {
        public LabelRenderer(global::Android.Content.Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Label> e)
        {
            if (Control == null && e.NewElement != null)
                SetNativeControl(new FormsTextView(Context) { Text = e.NewElement.Text });
            base.OnElementChanged(e);
        }
    }

    /// <summary>The activity that hosts a Forms Application: its lifecycle raises the app's start, sleep and resume, and the back key goes to the pages.</summary>
    public class FormsAppCompatActivity : AndroidX.AppCompat.App.AppCompatActivity
    {
        public static int TabLayoutResource { get; set; }

        public static int ToolbarResource { get; set; }

        Application m_Application;
        bool m_Started;

        protected void LoadApplication(Application application)
        {
            m_Application = application ?? throw new ArgumentNullException(nameof(application));
            Application.Current = application;
        }

        protected override void OnStart()
        {
            base.OnStart();
            if (m_Application == null)
                return;
            if (!m_Started)
            {
                m_Started = true;
                m_Application.SendStart();
                // The screen is given a fixed size of about 411.4 by 914.3 units whatever the
                // device, where the real activity lays the pages out in the size of its own view.
                Internals.Screen.Show(1080 / 2.625, 2400 / 2.625);
            }
        }

        protected override void OnResume()
        {
            base.OnResume();
        }

        protected override void OnPause()
        {
            base.OnPause();
        }

        protected override void OnStop()
        {
            base.OnStop();
            if (m_Application == null)
                return;
            Internals.Screen.Hide();
            m_Application.SendSleep();
        }

        protected override void OnRestart()
        {
            if (m_Application == null)
                return;
            m_Application.SendResume();
            Internals.Screen.Show(1080 / 2.625, 2400 / 2.625);
        }

        public override void OnBackPressed()
        {
            if (!Internals.Screen.SendBackButtonPressed())
                base.OnBackPressed();
        }
    }
}
