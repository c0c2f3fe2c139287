// Stands in for Xamarin.Forms' element tree: Element (parent, logical children, BindingContext inheritance, names), NavigableElement, VisualElement and View.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    public class ElementEventArgs : EventArgs
    {
        public ElementEventArgs(Element element)
        {
            Element = element ?? throw new ArgumentNullException(nameof(element));
        }

        public Element Element { get; private set; }
    }

    public class FocusEventArgs : EventArgs
    {
        public FocusEventArgs(VisualElement visualElement, bool isFocused)
        {
            VisualElement = visualElement ?? throw new ArgumentNullException(nameof(visualElement));
            IsFocused = isFocused;
        }

        public bool IsFocused { get; private set; }
        public VisualElement VisualElement { get; private set; }
    }

    public interface IElementController
    {
        IReadOnlyList<Element> LogicalChildren { get; }
    }

    public interface IResourcesProvider
    {
        bool IsResourcesCreated { get; }
        ResourceDictionary Resources { get; set; }
    }

    public abstract class Element : BindableObject, IElementController, INameScope
    {
        public static readonly BindableProperty AutomationIdProperty = BindableProperty.Create(nameof(AutomationId), typeof(string), typeof(Element), null);
        public static readonly BindableProperty ClassIdProperty = BindableProperty.Create(nameof(ClassId), typeof(string), typeof(Element), null);

        static readonly ReadOnlyCollection<Element> s_emptyChildren = new ReadOnlyCollection<Element>(new Element[0]);

        Element m_Parent;
        string m_StyleId;
        IList<Effect> m_Effects;
        Guid? m_Id;

        public string AutomationId
        {
            get { return (string)GetValue(AutomationIdProperty); }
            set { SetValue(AutomationIdProperty, value); }
        }

        public string ClassId
        {
            get { return (string)GetValue(ClassIdProperty); }
            set { SetValue(ClassIdProperty, value); }
        }

        public string StyleId
        {
            get { return m_StyleId; }
            set
            {
                if (value == m_StyleId)
                    return;
                OnPropertyChanging();
                m_StyleId = value;
                OnPropertyChanged();
            }
        }

        public Guid Id
        {
            get
            {
                if (!m_Id.HasValue)
                    m_Id = Guid.NewGuid();
                return m_Id.Value;
            }
        }

        public IList<Effect> Effects
        {
            get
            {
                if (m_Effects == null)
                {
                    var effects = new ObservableCollection<Effect>();
                    effects.CollectionChanged += (s, e) =>
                    {
                        if (e.NewItems != null)
                            foreach (Effect effect in e.NewItems)
                                effect.Element = this;
                        if (e.OldItems != null)
                            foreach (Effect effect in e.OldItems)
                                effect.Element = null;
                    };
                    m_Effects = effects;
                }
                return m_Effects;
            }
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public Element RealParent => m_Parent;

        public Element Parent
        {
            get { return m_Parent; }
            set
            {
                if (m_Parent == value)
                    return;
                OnPropertyChanging();
                m_Parent = value;
                if (value != null)
                    value.SetChildInheritedBindingContext(this, value.BindingContext);
                else
                    SetInheritedBindingContext(this, null);
                OnParentSet();
                OnPropertyChanged();
            }
        }

        // The children of this element in the logical tree (layout children, page content, pages of a navigation or tabbed page, cells of a list).
        [EditorBrowsable(EditorBrowsableState.Never)]
        public ReadOnlyCollection<Element> LogicalChildren => LogicalChildrenInternal;

        IReadOnlyList<Element> IElementController.LogicalChildren => LogicalChildrenInternal;

        internal virtual ReadOnlyCollection<Element> LogicalChildrenInternal => m_InternalChildrenView ?? s_emptyChildren;

        List<Element> m_InternalChildren;
        ReadOnlyCollection<Element> m_InternalChildrenView;

        // The containers keep their children here: inserting sets the child's Parent (and so its inherited BindingContext).
        internal void InsertLogicalChild(int index, Element child)
        {
            if (m_InternalChildren == null)
            {
                m_InternalChildren = new List<Element>();
                m_InternalChildrenView = new ReadOnlyCollection<Element>(m_InternalChildren);
            }
            if (index < 0 || index > m_InternalChildren.Count)
                index = m_InternalChildren.Count;
            m_InternalChildren.Insert(index, child);
            OnChildAdded(child);
        }

        internal void AddLogicalChild(Element child) => InsertLogicalChild(-1, child);

        internal bool RemoveLogicalChild(Element child)
        {
            int index = m_InternalChildren?.IndexOf(child) ?? -1;
            if (index < 0)
                return false;
            m_InternalChildren.RemoveAt(index);
            OnChildRemoved(child, index);
            return true;
        }

        internal void ClearLogicalChildren()
        {
            if (m_InternalChildren == null)
                return;
            for (int i = m_InternalChildren.Count - 1; i >= 0; i--)
            {
                Element child = m_InternalChildren[i];
                m_InternalChildren.RemoveAt(i);
                OnChildRemoved(child, i);
            }
        }

        internal void MoveLogicalChild(Element child, int newIndex)
        {
            if (m_InternalChildren == null || !m_InternalChildren.Remove(child))
                return;
            m_InternalChildren.Insert(Math.Min(newIndex, m_InternalChildren.Count), child);
        }

        internal int LogicalChildCount => m_InternalChildren?.Count ?? 0;

        public event EventHandler<ElementEventArgs> ChildAdded;
        public event EventHandler<ElementEventArgs> ChildRemoved;
        public event EventHandler<ElementEventArgs> DescendantAdded;
        public event EventHandler<ElementEventArgs> DescendantRemoved;

        // Every element below this one in the logical tree, depth first (Xamarin.Forms keeps this internal).
        public IEnumerable<Element> Descendants()
        {
            var queue = new Queue<Element>(16);
            queue.Enqueue(this);
            while (queue.Count > 0)
            {
                ReadOnlyCollection<Element> children = queue.Dequeue().LogicalChildrenInternal;
                for (int i = 0; i < children.Count; i++)
                {
                    Element child = children[i];
                    yield return child;
                    queue.Enqueue(child);
                }
            }
        }

        public object FindByName(string name)
        {
            INameScope namescope = GetNameScope();
            if (namescope == null)
                throw new InvalidOperationException("this element is not in a namescope");
            return namescope.FindByName(name);
        }

        object INameScope.FindByName(string name) => FindByName(name);

        void INameScope.RegisterName(string name, object scopedElement)
        {
            INameScope namescope = GetNameScope();
            if (namescope == null)
                throw new InvalidOperationException("this element is not in a namescope");
            namescope.RegisterName(name, scopedElement);
        }

        void INameScope.UnregisterName(string name)
        {
            GetNameScope()?.UnregisterName(name);
        }

        internal INameScope GetNameScope()
        {
            Element element = this;
            do
            {
                INameScope namescope = NameScope.GetNameScope(element);
                if (namescope != null)
                    return namescope;
            }
            while ((element = element.RealParent) != null);
            return null;
        }

        // The resource with that key on this element, its parents, or the application.
        public bool TryGetResource(string key, out object value)
        {
            for (Element element = this; element != null; element = element.RealParent)
            {
                if (element is IResourcesProvider provider && provider.IsResourcesCreated && provider.Resources.TryGetValue(key, out value))
                    return true;
            }
            if (Application.Current != null && Application.Current.IsResourcesCreated && Application.Current.Resources.TryGetValue(key, out value))
                return true;
            value = null;
            return false;
        }

        protected virtual void OnChildAdded(Element child)
        {
            child.Parent = this;
            ChildAdded?.Invoke(this, new ElementEventArgs(child));
            OnDescendantAdded(child);
            foreach (Element element in child.Descendants())
                OnDescendantAdded(element);
        }

        protected virtual void OnChildRemoved(Element child, int oldLogicalIndex)
        {
            child.Parent = null;
            ChildRemoved?.Invoke(this, new ElementEventArgs(child));
            OnDescendantRemoved(child);
            foreach (Element element in child.Descendants())
                OnDescendantRemoved(element);
        }

        protected virtual void OnParentSet()
        {
        }

        protected override void OnBindingContextChanged()
        {
            foreach (Element child in LogicalChildrenInternal.ToList())
                SetChildInheritedBindingContext(child, BindingContext);
            base.OnBindingContextChanged();
        }

        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
        }

        protected virtual void SetChildInheritedBindingContext(Element child, object context)
        {
            SetInheritedBindingContext(child, context);
        }

        void OnDescendantAdded(Element child)
        {
            DescendantAdded?.Invoke(this, new ElementEventArgs(child));
            RealParent?.OnDescendantAdded(child);
        }

        void OnDescendantRemoved(Element child)
        {
            DescendantRemoved?.Invoke(this, new ElementEventArgs(child));
            RealParent?.OnDescendantRemoved(child);
        }

    }

    public static class NameScopeExtensions
    {
        public static T FindByName<T>(this Element element, string name) => (T)element.FindByName(name);
    }

    public class NavigableElement : Element
    {
        public static readonly BindableProperty StyleProperty = BindableProperty.Create(nameof(Style), typeof(Style), typeof(NavigableElement), default(Style),
            propertyChanged: (bindable, oldValue, newValue) => ((NavigableElement)bindable).OnStyleChanged((Style)oldValue, (Style)newValue));

        internal NavigableElement()
        {
            NavigationProxy = new NavigationProxy();
        }

        public INavigation Navigation => NavigationProxy;

        internal NavigationProxy NavigationProxy { get; set; }

        public Style Style
        {
            get { return (Style)GetValue(StyleProperty); }
            set { SetValue(StyleProperty, value); }
        }

        [TypeConverter(typeof(ListStringTypeConverter))]
        public IList<string> StyleClass { get; set; }

        protected override void OnParentSet()
        {
            base.OnParentSet();
            Element parent = RealParent;
            if (parent is NavigableElement navigable)
                NavigationProxy.Inner = navigable.NavigationProxy;
            else if (parent is Application application)
                NavigationProxy.Inner = application.NavigationProxy;
            else
                NavigationProxy.Inner = null;
        }

        void OnStyleChanged(Style oldValue, Style newValue)
        {
            oldValue?.UnApply(this);
            newValue?.Apply(this);
        }
    }

    public struct SizeRequest
    {
        public SizeRequest(Size request, Size minimum)
        {
            Request = request;
            Minimum = minimum;
        }

        public SizeRequest(Size request)
        {
            Request = request;
            Minimum = request;
        }

        public Size Request { get; set; }
        public Size Minimum { get; set; }

        public override string ToString() => $"{{Request={Request} Minimum={Minimum}}}";
    }

    [Flags]
    public enum MeasureFlags
    {
        None = 0,
        IncludeMargins = 1 << 0,
    }

    public partial class VisualElement : NavigableElement, IResourcesProvider
    {
        public static readonly BindableProperty InputTransparentProperty = BindableProperty.Create(nameof(InputTransparent), typeof(bool), typeof(VisualElement), default(bool));
        public static readonly BindableProperty IsEnabledProperty = BindableProperty.Create(nameof(IsEnabled), typeof(bool), typeof(VisualElement), true,
            coerceValue: (bindable, value) =>
            {
                var element = (VisualElement)bindable;
                element.m_IsEnabledExplicit = (bool)value;
                return (bool)value && element.IsEnabledCore;
            },
            propertyChanged: (bindable, oldValue, newValue) => ((VisualElement)bindable).ChangeVisualState());
        static readonly BindablePropertyKey XPropertyKey = BindableProperty.CreateReadOnly(nameof(X), typeof(double), typeof(VisualElement), default(double));
        public static readonly BindableProperty XProperty = XPropertyKey.BindableProperty;
        static readonly BindablePropertyKey YPropertyKey = BindableProperty.CreateReadOnly(nameof(Y), typeof(double), typeof(VisualElement), default(double));
        public static readonly BindableProperty YProperty = YPropertyKey.BindableProperty;
        public static readonly BindableProperty AnchorXProperty = BindableProperty.Create(nameof(AnchorX), typeof(double), typeof(VisualElement), .5d);
        public static readonly BindableProperty AnchorYProperty = BindableProperty.Create(nameof(AnchorY), typeof(double), typeof(VisualElement), .5d);
        public static readonly BindableProperty TranslationXProperty = BindableProperty.Create(nameof(TranslationX), typeof(double), typeof(VisualElement), 0d);
        public static readonly BindableProperty TranslationYProperty = BindableProperty.Create(nameof(TranslationY), typeof(double), typeof(VisualElement), 0d);
        static readonly BindablePropertyKey WidthPropertyKey = BindableProperty.CreateReadOnly(nameof(Width), typeof(double), typeof(VisualElement), -1d);
        public static readonly BindableProperty WidthProperty = WidthPropertyKey.BindableProperty;
        static readonly BindablePropertyKey HeightPropertyKey = BindableProperty.CreateReadOnly(nameof(Height), typeof(double), typeof(VisualElement), -1d);
        public static readonly BindableProperty HeightProperty = HeightPropertyKey.BindableProperty;
        public static readonly BindableProperty RotationProperty = BindableProperty.Create(nameof(Rotation), typeof(double), typeof(VisualElement), default(double));
        public static readonly BindableProperty RotationXProperty = BindableProperty.Create(nameof(RotationX), typeof(double), typeof(VisualElement), default(double));
        public static readonly BindableProperty RotationYProperty = BindableProperty.Create(nameof(RotationY), typeof(double), typeof(VisualElement), default(double));
        public static readonly BindableProperty ScaleProperty = BindableProperty.Create(nameof(Scale), typeof(double), typeof(VisualElement), 1d);
        public static readonly BindableProperty ScaleXProperty = BindableProperty.Create(nameof(ScaleX), typeof(double), typeof(VisualElement), 1d);
        public static readonly BindableProperty ScaleYProperty = BindableProperty.Create(nameof(ScaleY), typeof(double), typeof(VisualElement), 1d);
        public static readonly BindableProperty IsVisibleProperty = BindableProperty.Create(nameof(IsVisible), typeof(bool), typeof(VisualElement), true,
            propertyChanged: (bindable, oldValue, newValue) => ((VisualElement)bindable).OnIsVisibleChanged((bool)oldValue, (bool)newValue));
        public static readonly BindableProperty OpacityProperty = BindableProperty.Create(nameof(Opacity), typeof(double), typeof(VisualElement), 1d,
            coerceValue: (bindable, value) => Math.Min(1, Math.Max(0, (double)value)));
        public static readonly BindableProperty BackgroundColorProperty = BindableProperty.Create(nameof(BackgroundColor), typeof(Color), typeof(VisualElement), Color.Default);
        public static readonly BindableProperty WidthRequestProperty = BindableProperty.Create(nameof(WidthRequest), typeof(double), typeof(VisualElement), -1d,
            propertyChanged: (bindable, oldValue, newValue) => ((VisualElement)bindable).InvalidateMeasureInternal());
        public static readonly BindableProperty HeightRequestProperty = BindableProperty.Create(nameof(HeightRequest), typeof(double), typeof(VisualElement), -1d,
            propertyChanged: (bindable, oldValue, newValue) => ((VisualElement)bindable).InvalidateMeasureInternal());
        public static readonly BindableProperty MinimumWidthRequestProperty = BindableProperty.Create(nameof(MinimumWidthRequest), typeof(double), typeof(VisualElement), -1d);
        public static readonly BindableProperty MinimumHeightRequestProperty = BindableProperty.Create(nameof(MinimumHeightRequest), typeof(double), typeof(VisualElement), -1d);
        static readonly BindablePropertyKey IsFocusedPropertyKey = BindableProperty.CreateReadOnly(nameof(IsFocused), typeof(bool), typeof(VisualElement), default(bool),
            propertyChanged: (bindable, oldValue, newValue) => ((VisualElement)bindable).OnIsFocusedChanged((bool)newValue));
        public static readonly BindableProperty IsFocusedProperty = IsFocusedPropertyKey.BindableProperty;
        public static readonly BindableProperty FlowDirectionProperty = BindableProperty.Create(nameof(FlowDirection), typeof(FlowDirection), typeof(VisualElement), FlowDirection.MatchParent);
        public static readonly BindableProperty TabIndexProperty = BindableProperty.Create(nameof(TabIndex), typeof(int), typeof(VisualElement), 0);
        public static readonly BindableProperty IsTabStopProperty = BindableProperty.Create(nameof(IsTabStop), typeof(bool), typeof(VisualElement), true);
        public static readonly BindableProperty BehaviorsProperty = BindableProperty.Create(nameof(Behaviors), typeof(IList<Behavior>), typeof(VisualElement), default(IList<Behavior>),
            defaultValueCreator: bindable => new AttachedCollection<Behavior>(bindable));
        public static readonly BindableProperty TriggersProperty = BindableProperty.Create(nameof(Triggers), typeof(IList<TriggerBase>), typeof(VisualElement), default(IList<TriggerBase>),
            defaultValueCreator: bindable => new AttachedCollection<TriggerBase>(bindable));

        static VisualElement s_focused;

        bool m_IsEnabledExplicit = true;
        ResourceDictionary m_Resources;
        bool m_LayoutQueued;
        bool m_HasBeenLaidOut;

        public VisualElement()
        {
        }

        public double AnchorX
        {
            get { return (double)GetValue(AnchorXProperty); }
            set { SetValue(AnchorXProperty, value); }
        }

        public double AnchorY
        {
            get { return (double)GetValue(AnchorYProperty); }
            set { SetValue(AnchorYProperty, value); }
        }

        public Color BackgroundColor
        {
            get { return (Color)GetValue(BackgroundColorProperty); }
            set { SetValue(BackgroundColorProperty, value); }
        }

        public IList<Behavior> Behaviors => (IList<Behavior>)GetValue(BehaviorsProperty);
        public IList<TriggerBase> Triggers => (IList<TriggerBase>)GetValue(TriggersProperty);

        public Rectangle Bounds
        {
            get { return new Rectangle(X, Y, Width, Height); }
            private set
            {
                if (value.X == X && value.Y == Y && value.Height == Height && value.Width == Width)
                    return;
                double oldWidth = Width, oldHeight = Height;
                SetValue(XPropertyKey, value.X);
                SetValue(YPropertyKey, value.Y);
                SetValue(WidthPropertyKey, value.Width);
                SetValue(HeightPropertyKey, value.Height);
                OnPropertyChanged(nameof(Bounds));
                if (oldWidth != value.Width || oldHeight != value.Height)
                    SizeAllocated(value.Width, value.Height);
            }
        }

        public double Height => (double)GetValue(HeightProperty);
        public double Width => (double)GetValue(WidthProperty);
        public double X => (double)GetValue(XProperty);
        public double Y => (double)GetValue(YProperty);

        public double HeightRequest
        {
            get { return (double)GetValue(HeightRequestProperty); }
            set { SetValue(HeightRequestProperty, value); }
        }

        public double WidthRequest
        {
            get { return (double)GetValue(WidthRequestProperty); }
            set { SetValue(WidthRequestProperty, value); }
        }

        public double MinimumHeightRequest
        {
            get { return (double)GetValue(MinimumHeightRequestProperty); }
            set { SetValue(MinimumHeightRequestProperty, value); }
        }

        public double MinimumWidthRequest
        {
            get { return (double)GetValue(MinimumWidthRequestProperty); }
            set { SetValue(MinimumWidthRequestProperty, value); }
        }

        public bool InputTransparent
        {
            get { return (bool)GetValue(InputTransparentProperty); }
            set { SetValue(InputTransparentProperty, value); }
        }

        public bool IsEnabled
        {
            get { return (bool)GetValue(IsEnabledProperty); }
            set { SetValue(IsEnabledProperty, value); }
        }

        public bool IsFocused => (bool)GetValue(IsFocusedProperty);

        public bool IsVisible
        {
            get { return (bool)GetValue(IsVisibleProperty); }
            set { SetValue(IsVisibleProperty, value); }
        }

        public double Opacity
        {
            get { return (double)GetValue(OpacityProperty); }
            set { SetValue(OpacityProperty, value); }
        }

        public double Rotation
        {
            get { return (double)GetValue(RotationProperty); }
            set { SetValue(RotationProperty, value); }
        }

        public double RotationX
        {
            get { return (double)GetValue(RotationXProperty); }
            set { SetValue(RotationXProperty, value); }
        }

        public double RotationY
        {
            get { return (double)GetValue(RotationYProperty); }
            set { SetValue(RotationYProperty, value); }
        }

        public double Scale
        {
            get { return (double)GetValue(ScaleProperty); }
            set { SetValue(ScaleProperty, value); }
        }

        public double ScaleX
        {
            get { return (double)GetValue(ScaleXProperty); }
            set { SetValue(ScaleXProperty, value); }
        }

        public double ScaleY
        {
            get { return (double)GetValue(ScaleYProperty); }
            set { SetValue(ScaleYProperty, value); }
        }

        public double TranslationX
        {
            get { return (double)GetValue(TranslationXProperty); }
            set { SetValue(TranslationXProperty, value); }
        }

        public double TranslationY
        {
            get { return (double)GetValue(TranslationYProperty); }
            set { SetValue(TranslationYProperty, value); }
        }

        public FlowDirection FlowDirection
        {
            get { return (FlowDirection)GetValue(FlowDirectionProperty); }
            set { SetValue(FlowDirectionProperty, value); }
        }

        public int TabIndex
        {
            get { return (int)GetValue(TabIndexProperty); }
            set { SetValue(TabIndexProperty, value); }
        }

        public bool IsTabStop
        {
            get { return (bool)GetValue(IsTabStopProperty); }
            set { SetValue(IsTabStopProperty, value); }
        }

        public ResourceDictionary Resources
        {
            get
            {
                if (m_Resources == null)
                    m_Resources = new ResourceDictionary();
                return m_Resources;
            }
            set
            {
                if (m_Resources == value)
                    return;
                OnPropertyChanging();
                m_Resources = value;
                OnPropertyChanged();
            }
        }

        bool IResourcesProvider.IsResourcesCreated => m_Resources != null;

        protected virtual bool IsEnabledCore => true;

        public event EventHandler ChildrenReordered;
        public event EventHandler<FocusEventArgs> Focused;
        public event EventHandler<FocusEventArgs> Unfocused;
        public event EventHandler MeasureInvalidated;
        public event EventHandler SizeChanged;
        public event EventHandler<EventArgs> BatchCommitted;

        /// <summary>
        /// Counts nothing here. In Xamarin.Forms each BatchBegin opens a nested batch that a
        /// BatchCommit closes, and BatchCommitted fires only when the last open batch is committed.
        /// In this stub, BatchCommit raises BatchCommitted on every call.
        /// </summary>
        public void BatchBegin()
        {
        }

        public void BatchCommit()
        {
            BatchCommitted?.Invoke(this, EventArgs.Empty);
        }

        // Gives this element the focus (the platform would raise the keyboard); the element focused before loses it.
        public bool Focus()
        {
            // In Xamarin.Forms, Focus sends a focus request to the platform renderer and returns
            // false when no renderer is listening. This stub decides on its own, from IsEnabled
            // and IsVisible, and keeps the single focused element in a static field, so focusing
            // one element clears IsFocused on the element focused before it.
            if (IsFocused)
                return true;
            // Android's picker renderers open their dialog even for a hidden picker
            if (!IsEnabled || (!IsVisible && !(this is Picker || this is DatePicker || this is TimePicker)))
                return false;
            VisualElement previous = s_focused;
            s_focused = this;
            if (previous != null && previous != this)
                previous.SetValue(IsFocusedPropertyKey, false);
            SetValue(IsFocusedPropertyKey, true);
            return true;
        }

        public void Unfocus()
        {
            // Here the static field and IsFocused are cleared directly, whereas Xamarin.Forms
            // sends an unfocus request to the platform renderer.
            if (!IsFocused)
                return;
            if (s_focused == this)
                s_focused = null;
            SetValue(IsFocusedPropertyKey, false);
        }

        // The element that has the focus, if any.
        public static VisualElement FocusedElement => s_focused;

        // Places the element (what the platform's layout pass does); raises SizeChanged and lays out the children.
        public void Layout(Rectangle bounds)
        {
            m_HasBeenLaidOut = true;
            Bounds = bounds;
            LayoutChildrenCore(bounds);
        }

        public SizeRequest Measure(double widthConstraint, double heightConstraint, MeasureFlags flags = MeasureFlags.None)
        {
            bool includeMargins = (flags & MeasureFlags.IncludeMargins) != 0;
            Thickness margin = default(Thickness);
            if (includeMargins && this is View view)
            {
                margin = view.Margin;
                widthConstraint = Math.Max(0, widthConstraint - margin.HorizontalThickness);
                heightConstraint = Math.Max(0, heightConstraint - margin.VerticalThickness);
            }
            if (!IsVisible)
                return new SizeRequest(new Size(0, 0));
            SizeRequest result = OnMeasure(widthConstraint, heightConstraint);
            Size request = result.Request;
            // Only WidthRequest and HeightRequest override the measured request here.
            // Xamarin.Forms also applies MinimumWidthRequest and MinimumHeightRequest to the
            // Minimum size, which this stub passes through from OnMeasure unchanged.
            if (WidthRequest >= 0)
                request.Width = WidthRequest;
            if (HeightRequest >= 0)
                request.Height = HeightRequest;
            if (includeMargins)
                request = new Size(request.Width + margin.HorizontalThickness, request.Height + margin.VerticalThickness);
            return new SizeRequest(request, result.Minimum);
        }

        [Obsolete("OnSizeRequest is obsolete as of version 2.2.0. Please use OnMeasure instead.")]
        protected virtual SizeRequest OnSizeRequest(double widthConstraint, double heightConstraint)
        {
            return new SizeRequest(DefaultSize(widthConstraint, heightConstraint));
        }

        protected virtual SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
        {
#pragma warning disable 0618
            return OnSizeRequest(widthConstraint, heightConstraint);
#pragma warning restore 0618
        }

        // A natural size for a control with no children (the platform would measure its text or image).
        internal virtual Size DefaultSize(double widthConstraint, double heightConstraint)
        {
            // For example, constraints of 25 by 100 give 25 by 40, and an infinite width
            // constraint gives 40 by 40. The height constraint is never read, so a 10-high
            // constraint still yields a height of 40.
            double width = double.IsInfinity(widthConstraint) ? 40 : Math.Min(40, widthConstraint);
            return new Size(width, 40);
        }

        protected virtual void OnChildrenReordered() => ChildrenReordered?.Invoke(this, EventArgs.Empty);

        protected virtual void OnSizeAllocated(double width, double height)
        {
        }

        protected void SizeAllocated(double width, double height)
        {
            OnSizeAllocated(width, height);
            SizeChanged?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void InvalidateMeasure()
        {
            MeasureInvalidated?.Invoke(this, EventArgs.Empty);
            InvalidateLayoutUpwards();
        }

        internal void InvalidateMeasureInternal() => InvalidateMeasure();

        protected void RefreshIsEnabledProperty()
        {
            SetValueCore(IsEnabledProperty, m_IsEnabledExplicit, manual: false, fromBinding: true);
        }

        internal void ChangeVisualState()
        {
            if (!IsEnabled)
                VisualStateManager.GoToState(this, VisualStateManager.CommonStates.Disabled);
            else if (IsFocused)
                VisualStateManager.GoToState(this, VisualStateManager.CommonStates.Focused);
            else
                VisualStateManager.GoToState(this, VisualStateManager.CommonStates.Normal);
        }

        // Lays the children out again within the current bounds (containers override LayoutChildrenCore).
        internal virtual void LayoutChildrenCore(Rectangle bounds)
        {
        }

        // Asks the nearest laid-out ancestor to lay its children out again, on the next turn of the main loop.
        internal void InvalidateLayoutUpwards()
        {
            VisualElement root = null;
            for (Element e = this; e != null; e = e.RealParent)
                if (e is VisualElement ve && ve.m_HasBeenLaidOut)
                    root = ve;
            // Without a main loop nothing lays out again by itself (call Layout); with one, it happens on the next turn.
            if (root == null || root.m_LayoutQueued || !MainThreadDispatcher.IsAttached)
                return;
            root.m_LayoutQueued = true;
            Device.BeginInvokeOnMainThread(() =>
            {
                root.m_LayoutQueued = false;
                root.Layout(root.Bounds);
            });
        }

        internal bool HasBeenLaidOut => m_HasBeenLaidOut;

        void OnIsVisibleChanged(bool oldValue, bool newValue)
        {
            if (!newValue && IsFocused)
                Unfocus();
            InvalidateMeasure();
        }

        void OnIsFocusedChanged(bool isFocused)
        {
            if (isFocused)
                OnFocused();
            else
                OnUnfocused();
            ChangeVisualState();
        }

        internal virtual void OnFocused() => Focused?.Invoke(this, new FocusEventArgs(this, true));
        internal virtual void OnUnfocused() => Unfocused?.Invoke(this, new FocusEventArgs(this, false));

    }

    public partial class View : VisualElement, IViewController, IGestureController
    {
        public static readonly BindableProperty VerticalOptionsProperty = BindableProperty.Create(nameof(VerticalOptions), typeof(LayoutOptions), typeof(View), LayoutOptions.Fill,
            propertyChanged: (bindable, oldValue, newValue) => ((View)bindable).InvalidateMeasureInternal());
        public static readonly BindableProperty HorizontalOptionsProperty = BindableProperty.Create(nameof(HorizontalOptions), typeof(LayoutOptions), typeof(View), LayoutOptions.Fill,
            propertyChanged: (bindable, oldValue, newValue) => ((View)bindable).InvalidateMeasureInternal());
        public static readonly BindableProperty MarginProperty = BindableProperty.Create(nameof(Margin), typeof(Thickness), typeof(View), default(Thickness),
            propertyChanged: (bindable, oldValue, newValue) => ((View)bindable).InvalidateMeasureInternal());

        readonly ObservableCollection<IGestureRecognizer> m_GestureRecognizers = new ObservableCollection<IGestureRecognizer>();

        protected internal View()
        {
            m_GestureRecognizers.CollectionChanged += (sender, args) =>
            {
                if (args.NewItems != null)
                {
                    foreach (IGestureRecognizer item in args.NewItems)
                    {
                        if (item is Element element)
                        {
                            SetInheritedBindingContext(element, BindingContext);
                            element.Parent = this;
                        }
                    }
                }
                if (args.OldItems != null)
                {
                    foreach (IGestureRecognizer item in args.OldItems)
                        if (item is Element element)
                            element.Parent = null;
                }
            };
        }

        public IList<IGestureRecognizer> GestureRecognizers => m_GestureRecognizers;

        IList<IGestureRecognizer> IGestureController.CompositeGestureRecognizers => m_GestureRecognizers;

        public LayoutOptions HorizontalOptions
        {
            get { return (LayoutOptions)GetValue(HorizontalOptionsProperty); }
            set { SetValue(HorizontalOptionsProperty, value); }
        }

        public LayoutOptions VerticalOptions
        {
            get { return (LayoutOptions)GetValue(VerticalOptionsProperty); }
            set { SetValue(VerticalOptionsProperty, value); }
        }

        [TypeConverter(typeof(ThicknessTypeConverter))]
        public Thickness Margin
        {
            get { return (Thickness)GetValue(MarginProperty); }
            set { SetValue(MarginProperty, value); }
        }

        protected override void OnBindingContextChanged()
        {
            object context = BindingContext;
            foreach (IGestureRecognizer gesture in m_GestureRecognizers)
                if (gesture is BindableObject bindable)
                    SetInheritedBindingContext(bindable, context);
            base.OnBindingContextChanged();
        }

        // Taps the view as a finger would: its tap recognizers fire (Button, ImageButton and cells have their own methods).
        public bool SendTap()
        {
            if (!IsEnabled || InputTransparent)
                return false;
            bool handled = false;
            foreach (TapGestureRecognizer tap in m_GestureRecognizers.OfType<TapGestureRecognizer>().ToList())
            {
                tap.SendTapped(this);
                handled = true;
            }
            return handled;
        }
    }

    public interface IViewController
    {
    }

    public interface IGestureController
    {
        IList<IGestureRecognizer> CompositeGestureRecognizers { get; }
    }

    // A collection whose items (behaviors, triggers) are attached to the element that owns it.
    internal sealed class AttachedCollection<T> : ObservableCollection<T>
    {
        readonly BindableObject m_Owner;

        public AttachedCollection(BindableObject owner)
        {
            m_Owner = owner;
        }

        protected override void InsertItem(int index, T item)
        {
            base.InsertItem(index, item);
            (item as IAttachedObject)?.AttachTo(m_Owner);
        }

        protected override void RemoveItem(int index)
        {
            T item = this[index];
            base.RemoveItem(index);
            (item as IAttachedObject)?.DetachFrom(m_Owner);
        }

        protected override void ClearItems()
        {
            foreach (T item in this)
                (item as IAttachedObject)?.DetachFrom(m_Owner);
            base.ClearItems();
        }
    }

    public interface IAttachedObject
    {
        void AttachTo(BindableObject bindable);
        void DetachFrom(BindableObject bindable);
    }

    // Animations of Xamarin.Forms end at once at their final value (nothing draws in between).
    public static class ViewExtensions
    {
        /// <summary>
        /// Length and easing are ignored here and in the methods below, and the value is set at
        /// once. Each task returns true, which in Xamarin.Forms means the animation was cancelled;
        /// there, an animation that runs to completion returns false.
        /// </summary>
        public static Task<bool> FadeTo(this VisualElement view, double opacity, uint length = 250, Easing easing = null)
        {
            view.Opacity = opacity;
            return Task.FromResult(true);
        }

        public static Task<bool> TranslateTo(this VisualElement view, double x, double y, uint length = 250, Easing easing = null)
        {
            view.TranslationX = x;
            view.TranslationY = y;
            return Task.FromResult(true);
        }

        public static Task<bool> ScaleTo(this VisualElement view, double scale, uint length = 250, Easing easing = null)
        {
            view.Scale = scale;
            return Task.FromResult(true);
        }

        public static Task<bool> RotateTo(this VisualElement view, double rotation, uint length = 250, Easing easing = null)
        {
            view.Rotation = rotation;
            return Task.FromResult(true);
        }

        public static Task<bool> RelRotateTo(this VisualElement view, double drotation, uint length = 250, Easing easing = null) => view.RotateTo(view.Rotation + drotation, length, easing);
        public static Task<bool> RelScaleTo(this VisualElement view, double dscale, uint length = 250, Easing easing = null) => view.ScaleTo(view.Scale + dscale, length, easing);

        public static Task<bool> LayoutTo(this VisualElement view, Rectangle bounds, uint length = 250, Easing easing = null)
        {
            // The view is placed at its final bounds at once through Layout, so SizeChanged fires
            // and the children are laid out before the task is returned, instead of over several
            // frames.
            view.Layout(bounds);
            return Task.FromResult(true);
        }

        /// <summary>
        /// Has an empty body because no animation is ever left running in this stub. In
        /// Xamarin.Forms this aborts the view's running animations.
        /// </summary>
        public static void CancelAnimations(this VisualElement view)
        {
        }
    }

    public class Easing
    {
        readonly Func<double, double> m_EasingFunc;

        public static readonly Easing Linear = new Easing(x => x);
        public static readonly Easing SinOut = new Easing(x => Math.Sin(x * Math.PI * 0.5f));
        public static readonly Easing SinIn = new Easing(x => 1.0f - Math.Cos(x * Math.PI * 0.5f));
        public static readonly Easing SinInOut = new Easing(x => -Math.Cos(Math.PI * x) / 2.0f + 0.5f);
        public static readonly Easing CubicIn = new Easing(x => x * x * x);
        public static readonly Easing CubicOut = new Easing(x => Math.Pow(x - 1.0f, 3.0f) + 1.0f);
        public static readonly Easing CubicInOut = new Easing(x => x < 0.5f ? Math.Pow(x * 2.0f, 3.0f) / 2.0f : (Math.Pow((x - 1) * 2.0f, 3.0f) + 2.0f) / 2.0f);
        public static readonly Easing SpringIn = new Easing(x => x * x * ((1.70158f + 1) * x - 1.70158f));
        public static readonly Easing SpringOut = new Easing(x => (x - 1) * (x - 1) * ((1.70158f + 1) * (x - 1) + 1.70158f) + 1);

        public Easing(Func<double, double> easingFunc)
        {
            m_EasingFunc = easingFunc ?? throw new ArgumentNullException(nameof(easingFunc));
        }

        public double Ease(double v) => m_EasingFunc(v);

        public static implicit operator Easing(Func<double, double> func) => new Easing(func);
    }
}
