// Stands in for Xamarin.Forms' layouts: Layout, Layout<T>, StackLayout, Grid, AbsoluteLayout, RelativeLayout, ContentView, ScrollView and Frame, with a simple measure and arrange pass.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Xamarin.Forms
{
    public interface ILayoutController
    {
        IReadOnlyList<Element> Children { get; }
    }

    public interface IViewContainer<T> where T : VisualElement
    {
        IList<T> Children { get; }
    }

    public abstract class Layout : View, ILayoutController
    {
        public static readonly BindableProperty IsClippedToBoundsProperty = BindableProperty.Create(nameof(IsClippedToBounds), typeof(bool), typeof(Layout), false);
        public static readonly BindableProperty CascadeInputTransparentProperty = BindableProperty.Create(nameof(CascadeInputTransparent), typeof(bool), typeof(Layout), true);
        public static readonly BindableProperty PaddingProperty = BindableProperty.Create(nameof(Padding), typeof(Thickness), typeof(Layout), default(Thickness),
            propertyChanged: (bindable, oldValue, newValue) => ((Layout)bindable).InvalidateLayout());

        protected Layout()
        {
        }

        public bool IsClippedToBounds
        {
            get { return (bool)GetValue(IsClippedToBoundsProperty); }
            set { SetValue(IsClippedToBoundsProperty, value); }
        }

        public bool CascadeInputTransparent
        {
            get { return (bool)GetValue(CascadeInputTransparentProperty); }
            set { SetValue(CascadeInputTransparentProperty, value); }
        }

        [TypeConverter(typeof(ThicknessTypeConverter))]
        public Thickness Padding
        {
            get { return (Thickness)GetValue(PaddingProperty); }
            set { SetValue(PaddingProperty, value); }
        }

        IReadOnlyList<Element> ILayoutController.Children => LogicalChildrenInternal;

        public event EventHandler LayoutChanged;

        public void ForceLayout()
        {
            if (HasBeenLaidOut)
                Layout(Bounds);
        }

        public void LowerChild(View view)
        {
            if (!LogicalChildrenInternal.Contains(view))
                return;
            MoveLogicalChild(view, 0);
            OnChildrenReordered();
        }

        public void RaiseChild(View view)
        {
            if (!LogicalChildrenInternal.Contains(view))
                return;
            MoveLogicalChild(view, LogicalChildCount);
            OnChildrenReordered();
        }

        // Places a child in a region, by its layout options and margin, as Xamarin.Forms does.
        public static void LayoutChildIntoBoundingRegion(VisualElement child, Rectangle region)
        {
            if (!(child is View view))
            {
                child.Layout(region);
                return;
            }
            LayoutOptions horizontal = view.HorizontalOptions;
            LayoutOptions vertical = view.VerticalOptions;
            if (horizontal.Alignment != LayoutAlignment.Fill || vertical.Alignment != LayoutAlignment.Fill)
            {
                SizeRequest request = child.Measure(region.Width, region.Height, MeasureFlags.IncludeMargins);
                if (horizontal.Alignment != LayoutAlignment.Fill)
                {
                    double diff = Math.Max(0, region.Width - request.Request.Width);
                    region.X += (int)(diff * Fraction(horizontal.Alignment));
                    region.Width -= diff;
                }
                if (vertical.Alignment != LayoutAlignment.Fill)
                {
                    double diff = Math.Max(0, region.Height - request.Request.Height);
                    region.Y += (int)(diff * Fraction(vertical.Alignment));
                    region.Height -= diff;
                }
            }
            Thickness margin = view.Margin;
            region.X += margin.Left;
            region.Width = Math.Max(0, region.Width - margin.HorizontalThickness);
            region.Y += margin.Top;
            region.Height = Math.Max(0, region.Height - margin.VerticalThickness);
            child.Layout(region);
        }

        static double Fraction(LayoutAlignment alignment)
        {
            switch (alignment)
            {
                case LayoutAlignment.Center:
                    return 0.5;
                case LayoutAlignment.End:
                    return 1;
                default:
                    return 0;
            }
        }

        protected abstract void LayoutChildren(double x, double y, double width, double height);

        protected virtual void InvalidateLayout()
        {
            InvalidateLayoutUpwards();
        }

        protected virtual void OnChildMeasureInvalidated()
        {
            InvalidateLayout();
        }

        protected virtual bool ShouldInvalidateOnChildAdded(View child) => true;
        protected virtual bool ShouldInvalidateOnChildRemoved(View child) => true;

        protected void UpdateChildrenLayout()
        {
            if (HasBeenLaidOut)
                LayoutChildrenCore(Bounds);
        }

        internal override void LayoutChildrenCore(Rectangle bounds)
        {
            Thickness padding = Padding;
            LayoutChildren(padding.Left, padding.Top, Math.Max(0, bounds.Width - padding.HorizontalThickness), Math.Max(0, bounds.Height - padding.VerticalThickness));
            LayoutChanged?.Invoke(this, EventArgs.Empty);
        }

        protected override void OnChildAdded(Element child)
        {
            base.OnChildAdded(child);
            if (child is View view && ShouldInvalidateOnChildAdded(view))
                InvalidateLayout();
        }

        protected override void OnChildRemoved(Element child, int oldLogicalIndex)
        {
            base.OnChildRemoved(child, oldLogicalIndex);
            if (child is View view && ShouldInvalidateOnChildRemoved(view))
                InvalidateLayout();
        }

        // The visible views among the children.
        internal IEnumerable<View> VisibleChildren => LogicalChildrenInternal.OfType<View>().Where(v => v.IsVisible);

        internal Size Pad(Size size) => new Size(size.Width + Padding.HorizontalThickness, size.Height + Padding.VerticalThickness);
        internal double InnerWidth(double constraint) => Math.Max(0, constraint - Padding.HorizontalThickness);
        internal double InnerHeight(double constraint) => Math.Max(0, constraint - Padding.VerticalThickness);
    }

    // The typed children of a layout, kept in the layout's logical tree.
    internal class ElementCollection<T> : ObservableCollection<T> where T : Element
    {
        readonly Element m_Owner;

        public ElementCollection(Element owner)
        {
            m_Owner = owner;
        }

        protected override void InsertItem(int index, T item)
        {
            if (item == null)
                throw new ArgumentNullException(nameof(item));
            if (Contains(item))
                throw new ArgumentException("The element is already a child of this layout.");
            base.InsertItem(index, item);
            m_Owner.InsertLogicalChild(index, item);
        }

        protected override void RemoveItem(int index)
        {
            T item = this[index];
            base.RemoveItem(index);
            m_Owner.RemoveLogicalChild(item);
        }

        protected override void SetItem(int index, T item)
        {
            T old = this[index];
            base.SetItem(index, item);
            m_Owner.RemoveLogicalChild(old);
            m_Owner.InsertLogicalChild(index, item);
        }

        protected override void MoveItem(int oldIndex, int newIndex)
        {
            T item = this[oldIndex];
            base.MoveItem(oldIndex, newIndex);
            m_Owner.MoveLogicalChild(item, newIndex);
        }

        protected override void ClearItems()
        {
            List<T> items = this.ToList();
            base.ClearItems();
            foreach (T item in items)
                m_Owner.RemoveLogicalChild(item);
        }
    }

    [ContentProperty("Children")]
    public abstract class Layout<T> : Layout, IViewContainer<T> where T : View
    {
        readonly ElementCollection<T> m_Children;

        protected Layout()
        {
            m_Children = CreateChildren();
            m_Children.CollectionChanged += (sender, e) =>
            {
                if (e.OldItems != null)
                    foreach (T item in e.OldItems)
                        OnRemoved(item);
                if (e.NewItems != null)
                    foreach (T item in e.NewItems)
                        OnAdded(item);
            };
        }

        internal virtual ElementCollection<T> CreateChildren() => new ElementCollection<T>(this);

        public IList<T> Children => m_Children;

        internal ElementCollection<T> ChildrenCollection => m_Children;

        protected virtual void OnAdded(T view)
        {
        }

        protected virtual void OnRemoved(T view)
        {
        }

        protected override void LayoutChildren(double x, double y, double width, double height)
        {
            foreach (View child in VisibleChildren)
                LayoutChildIntoBoundingRegion(child, new Rectangle(x, y, width, height));
        }
    }

    public class StackLayout : Layout<View>
    {
        public static readonly BindableProperty OrientationProperty = BindableProperty.Create(nameof(Orientation), typeof(StackOrientation), typeof(StackLayout), StackOrientation.Vertical,
            propertyChanged: (bindable, oldValue, newValue) => ((StackLayout)bindable).InvalidateLayout());
        public static readonly BindableProperty SpacingProperty = BindableProperty.Create(nameof(Spacing), typeof(double), typeof(StackLayout), 6d,
            propertyChanged: (bindable, oldValue, newValue) => ((StackLayout)bindable).InvalidateLayout());

        public StackOrientation Orientation
        {
            get { return (StackOrientation)GetValue(OrientationProperty); }
            set { SetValue(OrientationProperty, value); }
        }

        public double Spacing
        {
            get { return (double)GetValue(SpacingProperty); }
            set { SetValue(SpacingProperty, value); }
        }

        protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
        {
            bool vertical = Orientation == StackOrientation.Vertical;
            double width = InnerWidth(widthConstraint), height = InnerHeight(heightConstraint);
            double along = 0, across = 0;
            int count = 0;
            foreach (View child in VisibleChildren)
            {
                SizeRequest request = vertical ? child.Measure(width, double.PositiveInfinity, MeasureFlags.IncludeMargins) : child.Measure(double.PositiveInfinity, height, MeasureFlags.IncludeMargins);
                along += vertical ? request.Request.Height : request.Request.Width;
                across = Math.Max(across, vertical ? request.Request.Width : request.Request.Height);
                count++;
            }
            if (count > 1)
                along += Spacing * (count - 1);
            return new SizeRequest(Pad(vertical ? new Size(across, along) : new Size(along, across)));
        }

        protected override void LayoutChildren(double x, double y, double width, double height)
        {
            bool vertical = Orientation == StackOrientation.Vertical;
            List<View> children = VisibleChildren.ToList();
            if (children.Count == 0)
                return;
            var sizes = new double[children.Count];
            double total = Spacing * (children.Count - 1);
            int expanders = 0;
            for (int i = 0; i < children.Count; i++)
            {
                SizeRequest request = vertical ? children[i].Measure(width, double.PositiveInfinity, MeasureFlags.IncludeMargins) : children[i].Measure(double.PositiveInfinity, height, MeasureFlags.IncludeMargins);
                sizes[i] = vertical ? request.Request.Height : request.Request.Width;
                total += sizes[i];
                if (vertical ? children[i].VerticalOptions.Expands : children[i].HorizontalOptions.Expands)
                    expanders++;
            }
            double extra = Math.Max(0, (vertical ? height : width) - total);
            double position = vertical ? y : x;
            for (int i = 0; i < children.Count; i++)
            {
                double size = sizes[i];
                if (expanders > 0 && (vertical ? children[i].VerticalOptions.Expands : children[i].HorizontalOptions.Expands))
                    size += extra / expanders;
                Rectangle region = vertical ? new Rectangle(x, position, width, size) : new Rectangle(position, y, size, height);
                LayoutChildIntoBoundingRegion(children[i], region);
                position += size + Spacing;
            }
        }
    }

    public interface IDefinition
    {
        event EventHandler SizeChanged;
    }

    public sealed class RowDefinition : BindableObject, IDefinition
    {
        public static readonly BindableProperty HeightProperty = BindableProperty.Create(nameof(Height), typeof(GridLength), typeof(RowDefinition), new GridLength(1, GridUnitType.Star),
            propertyChanged: (bindable, oldValue, newValue) => ((RowDefinition)bindable).SizeChanged?.Invoke(bindable, EventArgs.Empty));

        public RowDefinition()
        {
        }

        public RowDefinition(GridLength height)
        {
            SetValue(HeightProperty, height);
        }

        [TypeConverter(typeof(GridLengthTypeConverter))]
        public GridLength Height
        {
            get { return (GridLength)GetValue(HeightProperty); }
            set { SetValue(HeightProperty, value); }
        }

        public event EventHandler SizeChanged;
    }

    public sealed class ColumnDefinition : BindableObject, IDefinition
    {
        public static readonly BindableProperty WidthProperty = BindableProperty.Create(nameof(Width), typeof(GridLength), typeof(ColumnDefinition), new GridLength(1, GridUnitType.Star),
            propertyChanged: (bindable, oldValue, newValue) => ((ColumnDefinition)bindable).SizeChanged?.Invoke(bindable, EventArgs.Empty));

        public ColumnDefinition()
        {
        }

        public ColumnDefinition(GridLength width)
        {
            SetValue(WidthProperty, width);
        }

        [TypeConverter(typeof(GridLengthTypeConverter))]
        public GridLength Width
        {
            get { return (GridLength)GetValue(WidthProperty); }
            set { SetValue(WidthProperty, value); }
        }

        public event EventHandler SizeChanged;
    }

    public class DefinitionCollection<T> : IList<T>, ICollection<T> where T : IDefinition
    {
        readonly List<T> m_Internal = new List<T>();

        internal DefinitionCollection()
        {
        }

        public event EventHandler ItemSizeChanged;

        public int Count => m_Internal.Count;
        public bool IsReadOnly => false;

        public T this[int index]
        {
            get { return m_Internal[index]; }
            set
            {
                if (index < m_Internal.Count && index >= 0 && m_Internal[index] != null)
                    m_Internal[index].SizeChanged -= OnItemSizeChanged;
                m_Internal[index] = value;
                value.SizeChanged += OnItemSizeChanged;
                OnItemSizeChanged(this, EventArgs.Empty);
            }
        }

        public void Add(T item)
        {
            m_Internal.Add(item);
            item.SizeChanged += OnItemSizeChanged;
            OnItemSizeChanged(this, EventArgs.Empty);
        }

        public void Clear()
        {
            foreach (T item in m_Internal)
                item.SizeChanged -= OnItemSizeChanged;
            m_Internal.Clear();
            OnItemSizeChanged(this, EventArgs.Empty);
        }

        public bool Contains(T item) => m_Internal.Contains(item);
        public void CopyTo(T[] array, int arrayIndex) => m_Internal.CopyTo(array, arrayIndex);
        public int IndexOf(T item) => m_Internal.IndexOf(item);

        public void Insert(int index, T item)
        {
            m_Internal.Insert(index, item);
            item.SizeChanged += OnItemSizeChanged;
            OnItemSizeChanged(this, EventArgs.Empty);
        }

        public bool Remove(T item)
        {
            item.SizeChanged -= OnItemSizeChanged;
            bool success = m_Internal.Remove(item);
            if (success)
                OnItemSizeChanged(this, EventArgs.Empty);
            return success;
        }

        public void RemoveAt(int index)
        {
            T item = m_Internal[index];
            m_Internal.RemoveAt(index);
            item.SizeChanged -= OnItemSizeChanged;
            OnItemSizeChanged(this, EventArgs.Empty);
        }

        public IEnumerator<T> GetEnumerator() => m_Internal.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        void OnItemSizeChanged(object sender, EventArgs e) => ItemSizeChanged?.Invoke(this, EventArgs.Empty);
    }

    [TypeConverter(typeof(RowDefinitionCollectionTypeConverter))]
    public sealed class RowDefinitionCollection : DefinitionCollection<RowDefinition>
    {
        public RowDefinitionCollection()
        {
        }

        public RowDefinitionCollection(params RowDefinition[] definitions)
        {
            foreach (RowDefinition definition in definitions)
                Add(definition);
        }
    }

    [TypeConverter(typeof(ColumnDefinitionCollectionTypeConverter))]
    public sealed class ColumnDefinitionCollection : DefinitionCollection<ColumnDefinition>
    {
        public ColumnDefinitionCollection()
        {
        }

        public ColumnDefinitionCollection(params ColumnDefinition[] definitions)
        {
            foreach (ColumnDefinition definition in definitions)
                Add(definition);
        }
    }

    public partial class Grid : Layout<View>
    {
        public static readonly BindableProperty RowProperty = BindableProperty.CreateAttached("Row", typeof(int), typeof(Grid), default(int),
            validateValue: (bindable, value) => (int)value >= 0, propertyChanged: OnCellChanged);
        public static readonly BindableProperty RowSpanProperty = BindableProperty.CreateAttached("RowSpan", typeof(int), typeof(Grid), 1,
            validateValue: (bindable, value) => (int)value >= 1, propertyChanged: OnCellChanged);
        public static readonly BindableProperty ColumnProperty = BindableProperty.CreateAttached("Column", typeof(int), typeof(Grid), default(int),
            validateValue: (bindable, value) => (int)value >= 0, propertyChanged: OnCellChanged);
        public static readonly BindableProperty ColumnSpanProperty = BindableProperty.CreateAttached("ColumnSpan", typeof(int), typeof(Grid), 1,
            validateValue: (bindable, value) => (int)value >= 1, propertyChanged: OnCellChanged);
        public static readonly BindableProperty RowSpacingProperty = BindableProperty.Create(nameof(RowSpacing), typeof(double), typeof(Grid), 6d,
            propertyChanged: (bindable, oldValue, newValue) => ((Grid)bindable).InvalidateLayout());
        public static readonly BindableProperty ColumnSpacingProperty = BindableProperty.Create(nameof(ColumnSpacing), typeof(double), typeof(Grid), 6d,
            propertyChanged: (bindable, oldValue, newValue) => ((Grid)bindable).InvalidateLayout());
        public static readonly BindableProperty ColumnDefinitionsProperty = BindableProperty.Create(nameof(ColumnDefinitions), typeof(ColumnDefinitionCollection), typeof(Grid), null,
            validateValue: (bindable, value) => value != null,
            propertyChanged: (bindable, oldValue, newValue) =>
            {
                if (oldValue != null)
                    ((ColumnDefinitionCollection)oldValue).ItemSizeChanged -= ((Grid)bindable).OnDefinitionChanged;
                if (newValue != null)
                    ((ColumnDefinitionCollection)newValue).ItemSizeChanged += ((Grid)bindable).OnDefinitionChanged;
                ((Grid)bindable).InvalidateLayout();
            },
            defaultValueCreator: bindable =>
            {
                var definitions = new ColumnDefinitionCollection();
                definitions.ItemSizeChanged += ((Grid)bindable).OnDefinitionChanged;
                return definitions;
            });
        public static readonly BindableProperty RowDefinitionsProperty = BindableProperty.Create(nameof(RowDefinitions), typeof(RowDefinitionCollection), typeof(Grid), null,
            validateValue: (bindable, value) => value != null,
            propertyChanged: (bindable, oldValue, newValue) =>
            {
                if (oldValue != null)
                    ((RowDefinitionCollection)oldValue).ItemSizeChanged -= ((Grid)bindable).OnDefinitionChanged;
                if (newValue != null)
                    ((RowDefinitionCollection)newValue).ItemSizeChanged += ((Grid)bindable).OnDefinitionChanged;
                ((Grid)bindable).InvalidateLayout();
            },
            defaultValueCreator: bindable =>
            {
                var definitions = new RowDefinitionCollection();
                definitions.ItemSizeChanged += ((Grid)bindable).OnDefinitionChanged;
                return definitions;
            });

        public Grid()
        {
        }

        public new IGridList<View> Children => (IGridList<View>)base.Children;

        internal override ElementCollection<View> CreateChildren() => new GridElementCollection(this);

        public ColumnDefinitionCollection ColumnDefinitions
        {
            get { return (ColumnDefinitionCollection)GetValue(ColumnDefinitionsProperty); }
            set { SetValue(ColumnDefinitionsProperty, value); }
        }

        public RowDefinitionCollection RowDefinitions
        {
            get { return (RowDefinitionCollection)GetValue(RowDefinitionsProperty); }
            set { SetValue(RowDefinitionsProperty, value); }
        }

        public double ColumnSpacing
        {
            get { return (double)GetValue(ColumnSpacingProperty); }
            set { SetValue(ColumnSpacingProperty, value); }
        }

        public double RowSpacing
        {
            get { return (double)GetValue(RowSpacingProperty); }
            set { SetValue(RowSpacingProperty, value); }
        }

        public static int GetColumn(BindableObject bindable) => (int)bindable.GetValue(ColumnProperty);
        public static int GetColumnSpan(BindableObject bindable) => (int)bindable.GetValue(ColumnSpanProperty);
        public static int GetRow(BindableObject bindable) => (int)bindable.GetValue(RowProperty);
        public static int GetRowSpan(BindableObject bindable) => (int)bindable.GetValue(RowSpanProperty);
        public static void SetColumn(BindableObject bindable, int value) => bindable.SetValue(ColumnProperty, value);
        public static void SetColumnSpan(BindableObject bindable, int value) => bindable.SetValue(ColumnSpanProperty, value);
        public static void SetRow(BindableObject bindable, int value) => bindable.SetValue(RowProperty, value);
        public static void SetRowSpan(BindableObject bindable, int value) => bindable.SetValue(RowSpanProperty, value);

        static void OnCellChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (bindable is View view && view.RealParent is Grid grid)
                grid.InvalidateLayout();
        }

        void OnDefinitionChanged(object sender, EventArgs e)
        {
            foreach (RowDefinition row in RowDefinitions)
                SetInheritedBindingContext(row, BindingContext);
            foreach (ColumnDefinition column in ColumnDefinitions)
                SetInheritedBindingContext(column, BindingContext);
            InvalidateLayout();
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            foreach (RowDefinition row in RowDefinitions)
                SetInheritedBindingContext(row, BindingContext);
            foreach (ColumnDefinition column in ColumnDefinitions)
                SetInheritedBindingContext(column, BindingContext);
        }

        // Column widths and row heights for the space given (infinite when measuring).
        void ComputeTracks(double width, double height, out double[] columns, out double[] rows)
        {
            List<View> children = VisibleChildren.ToList();
            int columnCount = Math.Max(ColumnDefinitions.Count, children.Count == 0 ? 1 : children.Max(c => GetColumn(c) + GetColumnSpan(c)));
            int rowCount = Math.Max(RowDefinitions.Count, children.Count == 0 ? 1 : children.Max(c => GetRow(c) + GetRowSpan(c)));
            columnCount = Math.Max(1, columnCount);
            rowCount = Math.Max(1, rowCount);
            GridLength ColumnLength(int i) => i < ColumnDefinitions.Count ? ColumnDefinitions[i].Width : GridLength.Star;
            GridLength RowLength(int i) => i < RowDefinitions.Count ? RowDefinitions[i].Height : GridLength.Star;

            columns = new double[columnCount];
            double fixedWidth = ColumnSpacing * (columnCount - 1);
            double starColumns = 0;
            for (int i = 0; i < columnCount; i++)
            {
                GridLength length = ColumnLength(i);
                if (length.IsAbsolute)
                    columns[i] = length.Value;
                else if (length.IsAuto || double.IsInfinity(width))
                {
                    int column = i;
                    double widest = 0;
                    foreach (View child in children.Where(c => GetColumn(c) == column && GetColumnSpan(c) == 1))
                        widest = Math.Max(widest, child.Measure(double.PositiveInfinity, double.PositiveInfinity, MeasureFlags.IncludeMargins).Request.Width);
                    columns[i] = length.IsStar ? widest / Math.Max(length.Value, 1e-9) : widest;
                }
                if (length.IsStar)
                    starColumns += length.Value;
                else
                    fixedWidth += columns[i];
            }
            if (starColumns > 0)
            {
                if (double.IsInfinity(width))
                {
                    double unit = 0;
                    for (int i = 0; i < columnCount; i++)
                        if (ColumnLength(i).IsStar)
                            unit = Math.Max(unit, columns[i]);
                    for (int i = 0; i < columnCount; i++)
                        if (ColumnLength(i).IsStar)
                            columns[i] = unit * ColumnLength(i).Value;
                }
                else
                {
                    double unit = Math.Max(0, width - fixedWidth) / starColumns;
                    for (int i = 0; i < columnCount; i++)
                        if (ColumnLength(i).IsStar)
                            columns[i] = unit * ColumnLength(i).Value;
                }
            }

            rows = new double[rowCount];
            double fixedHeight = RowSpacing * (rowCount - 1);
            double starRows = 0;
            for (int i = 0; i < rowCount; i++)
            {
                GridLength length = RowLength(i);
                if (length.IsAbsolute)
                    rows[i] = length.Value;
                else if (length.IsAuto || double.IsInfinity(height))
                {
                    int row = i;
                    double tallest = 0;
                    foreach (View child in children.Where(c => GetRow(c) == row && GetRowSpan(c) == 1))
                    {
                        double cellWidth = SpanWidth(columns, GetColumn(child), GetColumnSpan(child));
                        tallest = Math.Max(tallest, child.Measure(cellWidth, double.PositiveInfinity, MeasureFlags.IncludeMargins).Request.Height);
                    }
                    rows[i] = length.IsStar ? tallest / Math.Max(length.Value, 1e-9) : tallest;
                }
                if (length.IsStar)
                    starRows += length.Value;
                else
                    fixedHeight += rows[i];
            }
            if (starRows > 0)
            {
                if (double.IsInfinity(height))
                {
                    double unit = 0;
                    for (int i = 0; i < rowCount; i++)
                        if (RowLength(i).IsStar)
                            unit = Math.Max(unit, rows[i]);
                    for (int i = 0; i < rowCount; i++)
                        if (RowLength(i).IsStar)
                            rows[i] = unit * RowLength(i).Value;
                }
                else
                {
                    double unit = Math.Max(0, height - fixedHeight) / starRows;
                    for (int i = 0; i < rowCount; i++)
                        if (RowLength(i).IsStar)
                            rows[i] = unit * RowLength(i).Value;
                }
            }
        }

        double SpanWidth(double[] columns, int column, int span)
        {
            double width = 0;
            for (int i = column; i < Math.Min(columns.Length, column + span); i++)
                width += columns[i];
            return width + ColumnSpacing * (Math.Min(columns.Length, column + span) - column - 1);
        }

        double SpanHeight(double[] rows, int row, int span)
        {
            double height = 0;
            for (int i = row; i < Math.Min(rows.Length, row + span); i++)
                height += rows[i];
            return height + RowSpacing * (Math.Min(rows.Length, row + span) - row - 1);
        }

        protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
        {
            ComputeTracks(InnerWidth(widthConstraint), double.PositiveInfinity, out double[] columns, out double[] rows);
            double width = columns.Sum() + ColumnSpacing * (columns.Length - 1);
            double height = rows.Sum() + RowSpacing * (rows.Length - 1);
            return new SizeRequest(Pad(new Size(width, height)));
        }

        protected override void LayoutChildren(double x, double y, double width, double height)
        {
            ComputeTracks(width, height, out double[] columns, out double[] rows);
            foreach (View child in VisibleChildren)
            {
                int column = Math.Min(GetColumn(child), columns.Length - 1);
                int row = Math.Min(GetRow(child), rows.Length - 1);
                double left = x, top = y;
                for (int i = 0; i < column; i++)
                    left += columns[i] + ColumnSpacing;
                for (int i = 0; i < row; i++)
                    top += rows[i] + RowSpacing;
                var region = new Rectangle(left, top, SpanWidth(columns, column, GetColumnSpan(child)), SpanHeight(rows, row, GetRowSpan(child)));
                LayoutChildIntoBoundingRegion(child, region);
            }
        }

        public interface IGridList<T> : IList<T> where T : View
        {
            void Add(View view, int left, int top);
            void Add(View view, int left, int right, int top, int bottom);
            void AddHorizontal(IEnumerable<View> views);
            void AddHorizontal(View view);
            void AddVertical(IEnumerable<View> views);
            void AddVertical(View view);
        }

        sealed class GridElementCollection : ElementCollection<View>, IGridList<View>
        {
            readonly Grid m_Grid;

            public GridElementCollection(Grid grid) : base(grid)
            {
                m_Grid = grid;
            }

            public void Add(View view, int left, int top)
            {
                if (left < 0)
                    throw new ArgumentOutOfRangeException(nameof(left));
                if (top < 0)
                    throw new ArgumentOutOfRangeException(nameof(top));
                Add(view, left, left + 1, top, top + 1);
            }

            public void Add(View view, int left, int right, int top, int bottom)
            {
                if (left < 0)
                    throw new ArgumentOutOfRangeException(nameof(left));
                if (top < 0)
                    throw new ArgumentOutOfRangeException(nameof(top));
                if (left >= right)
                    throw new ArgumentOutOfRangeException(nameof(right));
                if (top >= bottom)
                    throw new ArgumentOutOfRangeException(nameof(bottom));
                if (view == null)
                    throw new ArgumentNullException(nameof(view));
                SetRow(view, top);
                SetRowSpan(view, bottom - top);
                SetColumn(view, left);
                SetColumnSpan(view, right - left);
                Add(view);
            }

            public void AddHorizontal(IEnumerable<View> views)
            {
                if (views == null)
                    throw new ArgumentNullException(nameof(views));
                foreach (View view in views)
                    AddHorizontal(view);
            }

            public void AddHorizontal(View view)
            {
                if (view == null)
                    throw new ArgumentNullException(nameof(view));
                int rows = RowCount();
                int columns = ColumnCount();
                if (rows <= 1)
                    Add(view, columns, columns + 1, 0, 1);
                else
                    Add(view, columns, columns + 1, 0, rows);
            }

            public void AddVertical(IEnumerable<View> views)
            {
                if (views == null)
                    throw new ArgumentNullException(nameof(views));
                foreach (View view in views)
                    AddVertical(view);
            }

            public void AddVertical(View view)
            {
                if (view == null)
                    throw new ArgumentNullException(nameof(view));
                int rows = RowCount();
                int columns = ColumnCount();
                if (columns <= 1)
                    Add(view, 0, 1, rows, rows + 1);
                else
                    Add(view, 0, columns, rows, rows + 1);
            }

            int RowCount() => Math.Max(this.Select(v => GetRow(v) + GetRowSpan(v)).DefaultIfEmpty(0).Max(), m_Grid.RowDefinitions.Count);
            int ColumnCount() => Math.Max(this.Select(v => GetColumn(v) + GetColumnSpan(v)).DefaultIfEmpty(0).Max(), m_Grid.ColumnDefinitions.Count);
        }
    }

    public class AbsoluteLayout : Layout<View>
    {
        public static readonly BindableProperty LayoutFlagsProperty = BindableProperty.CreateAttached("LayoutFlags", typeof(AbsoluteLayoutFlags), typeof(AbsoluteLayout), AbsoluteLayoutFlags.None,
            propertyChanged: OnLayoutPropertyChanged);
        public static readonly BindableProperty LayoutBoundsProperty = BindableProperty.CreateAttached("LayoutBounds", typeof(Rectangle), typeof(AbsoluteLayout), new Rectangle(0, 0, AutoSize, AutoSize),
            propertyChanged: OnLayoutPropertyChanged);

        public AbsoluteLayout()
        {
        }

        public static double AutoSize => -1;

        public new IAbsoluteList<View> Children => (IAbsoluteList<View>)base.Children;

        internal override ElementCollection<View> CreateChildren() => new AbsoluteElementCollection(this);

        [TypeConverter(typeof(BoundsTypeConverter))]
        public static Rectangle GetLayoutBounds(BindableObject bindable) => (Rectangle)bindable.GetValue(LayoutBoundsProperty);

        public static AbsoluteLayoutFlags GetLayoutFlags(BindableObject bindable) => (AbsoluteLayoutFlags)bindable.GetValue(LayoutFlagsProperty);

        public static void SetLayoutBounds(BindableObject bindable, Rectangle bounds) => bindable.SetValue(LayoutBoundsProperty, bounds);

        public static void SetLayoutFlags(BindableObject bindable, AbsoluteLayoutFlags flags) => bindable.SetValue(LayoutFlagsProperty, flags);

        static void OnLayoutPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (bindable is View view && view.RealParent is AbsoluteLayout layout)
                layout.InvalidateLayout();
        }

        Rectangle ComputeLayoutForRegion(View view, Size region)
        {
            var result = new Rectangle();
            AbsoluteLayoutFlags flags = GetLayoutFlags(view);
            Rectangle bounds = GetLayoutBounds(view);
            bool widthIsProportional = (flags & AbsoluteLayoutFlags.WidthProportional) != 0;
            bool heightIsProportional = (flags & AbsoluteLayoutFlags.HeightProportional) != 0;
            bool xIsProportional = (flags & AbsoluteLayoutFlags.XProportional) != 0;
            bool yIsProportional = (flags & AbsoluteLayoutFlags.YProportional) != 0;
            SizeRequest sizeRequest = default(SizeRequest);
            bool needsMeasure = bounds.Width < 0 || bounds.Height < 0;
            if (needsMeasure)
                sizeRequest = view.Measure(region.Width, region.Height, MeasureFlags.IncludeMargins);
            result.Width = bounds.Width < 0 ? sizeRequest.Request.Width : widthIsProportional ? Math.Round(region.Width * bounds.Width) : bounds.Width;
            result.Height = bounds.Height < 0 ? sizeRequest.Request.Height : heightIsProportional ? Math.Round(region.Height * bounds.Height) : bounds.Height;
            result.X = xIsProportional ? Math.Round((region.Width - result.Width) * bounds.X) : bounds.X;
            result.Y = yIsProportional ? Math.Round((region.Height - result.Height) * bounds.Y) : bounds.Y;
            return result;
        }

        protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
        {
            double width = 0, height = 0;
            var region = new Size(double.IsInfinity(widthConstraint) ? 0 : InnerWidth(widthConstraint), double.IsInfinity(heightConstraint) ? 0 : InnerHeight(heightConstraint));
            foreach (View child in VisibleChildren)
            {
                Rectangle bounds = ComputeLayoutForRegion(child, region);
                width = Math.Max(width, bounds.Right);
                height = Math.Max(height, bounds.Bottom);
            }
            return new SizeRequest(Pad(new Size(width, height)));
        }

        protected override void LayoutChildren(double x, double y, double width, double height)
        {
            foreach (View child in VisibleChildren)
            {
                Rectangle rect = ComputeLayoutForRegion(child, new Size(width, height));
                rect.X += x;
                rect.Y += y;
                LayoutChildIntoBoundingRegion(child, rect);
            }
        }

        public interface IAbsoluteList<T> : IList<T> where T : View
        {
            void Add(View view, Rectangle bounds, AbsoluteLayoutFlags flags = AbsoluteLayoutFlags.None);
            void Add(View view, Point position);
        }

        sealed class AbsoluteElementCollection : ElementCollection<View>, IAbsoluteList<View>
        {
            public AbsoluteElementCollection(AbsoluteLayout layout) : base(layout)
            {
            }

            public void Add(View view, Rectangle bounds, AbsoluteLayoutFlags flags = AbsoluteLayoutFlags.None)
            {
                SetLayoutBounds(view, bounds);
                SetLayoutFlags(view, flags);
                Add(view);
            }

            public void Add(View view, Point position)
            {
                SetLayoutBounds(view, new Rectangle(position.X, position.Y, AutoSize, AutoSize));
                Add(view);
            }
        }
    }

    public class Constraint
    {
        Func<RelativeLayout, double> m_Measure;

        Constraint()
        {
        }

        internal IEnumerable<View> RelativeTo { get; set; }

        public static Constraint Constant(double size) => new Constraint { m_Measure = parent => size };

        /// <summary>
        /// In this stub, RelativeTo stays null for a constraint built from an expression.
        /// Xamarin.Forms searches the expression for the views it reads and records them as the
        /// views the constraint depends on.
        /// </summary>
        public static Constraint FromExpression(Expression<Func<double>> expression)
        {
            Func<double> compiled = expression.Compile();
            return new Constraint { m_Measure = layout => compiled() };
        }

        public static Constraint RelativeToParent(Func<RelativeLayout, double> measure) => new Constraint { m_Measure = measure };

        public static Constraint RelativeToView(View view, Func<RelativeLayout, View, double> measure)
        {
            return new Constraint { m_Measure = layout => measure(layout, view), RelativeTo = new[] { view } };
        }

        internal double Compute(RelativeLayout parent) => m_Measure(parent);
    }

    public class BoundsConstraint
    {
        Func<Rectangle> m_Measure;

        BoundsConstraint()
        {
        }

        /// <summary>
        /// The parents argument is ignored in this stub, and no views are recorded as dependencies.
        /// Xamarin.Forms keeps these views, or the ones found in the expression, so that the bounds
        /// are solved after them.
        /// </summary>
        public static BoundsConstraint FromExpression(Expression<Func<Rectangle>> expression, IEnumerable<View> parents = null)
        {
            return new BoundsConstraint { m_Measure = expression.Compile() };
        }

        internal Rectangle Compute() => m_Measure();
    }

    public class RelativeLayout : Layout<View>
    {
        public static readonly BindableProperty XConstraintProperty = BindableProperty.CreateAttached("XConstraint", typeof(Constraint), typeof(RelativeLayout), null);
        public static readonly BindableProperty YConstraintProperty = BindableProperty.CreateAttached("YConstraint", typeof(Constraint), typeof(RelativeLayout), null);
        public static readonly BindableProperty WidthConstraintProperty = BindableProperty.CreateAttached("WidthConstraint", typeof(Constraint), typeof(RelativeLayout), null);
        public static readonly BindableProperty HeightConstraintProperty = BindableProperty.CreateAttached("HeightConstraint", typeof(Constraint), typeof(RelativeLayout), null);
        public static readonly BindableProperty BoundsConstraintProperty = BindableProperty.CreateAttached("BoundsConstraint", typeof(BoundsConstraint), typeof(RelativeLayout), null);

        public RelativeLayout()
        {
            VerticalOptions = HorizontalOptions = LayoutOptions.FillAndExpand;
        }

        public new IRelativeList<View> Children => (IRelativeList<View>)base.Children;

        internal override ElementCollection<View> CreateChildren() => new RelativeElementCollection(this);

        public static BoundsConstraint GetBoundsConstraint(BindableObject bindable) => (BoundsConstraint)bindable.GetValue(BoundsConstraintProperty);
        public static Constraint GetHeightConstraint(BindableObject bindable) => (Constraint)bindable.GetValue(HeightConstraintProperty);
        public static Constraint GetWidthConstraint(BindableObject bindable) => (Constraint)bindable.GetValue(WidthConstraintProperty);
        public static Constraint GetXConstraint(BindableObject bindable) => (Constraint)bindable.GetValue(XConstraintProperty);
        public static Constraint GetYConstraint(BindableObject bindable) => (Constraint)bindable.GetValue(YConstraintProperty);
        public static void SetBoundsConstraint(BindableObject bindable, BoundsConstraint value) => bindable.SetValue(BoundsConstraintProperty, value);
        public static void SetHeightConstraint(BindableObject bindable, Constraint value) => bindable.SetValue(HeightConstraintProperty, value);
        public static void SetWidthConstraint(BindableObject bindable, Constraint value) => bindable.SetValue(WidthConstraintProperty, value);
        public static void SetXConstraint(BindableObject bindable, Constraint value) => bindable.SetValue(XConstraintProperty, value);
        public static void SetYConstraint(BindableObject bindable, Constraint value) => bindable.SetValue(YConstraintProperty, value);

        Rectangle ComputeBounds(View child)
        {
            BoundsConstraint bounds = GetBoundsConstraint(child);
            if (bounds != null)
                return bounds.Compute();
            Constraint xc = GetXConstraint(child), yc = GetYConstraint(child), wc = GetWidthConstraint(child), hc = GetHeightConstraint(child);
            double x = xc?.Compute(this) ?? 0;
            double y = yc?.Compute(this) ?? 0;
            double width, height;
            if (wc == null || hc == null)
            {
                SizeRequest request = child.Measure(double.PositiveInfinity, double.PositiveInfinity, MeasureFlags.IncludeMargins);
                width = wc?.Compute(this) ?? request.Request.Width;
                height = hc?.Compute(this) ?? request.Request.Height;
            }
            else
            {
                width = wc.Compute(this);
                height = hc.Compute(this);
            }
            return new Rectangle(x, y, Math.Max(0, width), Math.Max(0, height));
        }

        protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
        {
            double width = 0, height = 0;
            foreach (View child in VisibleChildren)
            {
                Rectangle bounds = ComputeBounds(child);
                width = Math.Max(width, bounds.Right);
                height = Math.Max(height, bounds.Bottom);
            }
            return new SizeRequest(Pad(new Size(width, height)));
        }

        /// <summary>
        /// Children are solved in plain child order in this stub, and RelativeTo is never read.
        /// Xamarin.Forms orders children so that each view is placed after the views its
        /// constraints refer to.
        /// </summary>
        protected override void LayoutChildren(double x, double y, double width, double height)
        {
            foreach (View child in VisibleChildren)
            {
                Rectangle bounds = ComputeBounds(child);
                child.Layout(new Rectangle(bounds.X + x, bounds.Y + y, bounds.Width, bounds.Height));
            }
        }

        public interface IRelativeList<T> : IList<T> where T : View
        {
            void Add(T view, Expression<Func<Rectangle>> bounds);
            void Add(T view, Expression<Func<double>> x = null, Expression<Func<double>> y = null, Expression<Func<double>> width = null, Expression<Func<double>> height = null);
            void Add(T view, Constraint xConstraint = null, Constraint yConstraint = null, Constraint widthConstraint = null, Constraint heightConstraint = null);
        }

        sealed class RelativeElementCollection : ElementCollection<View>, IRelativeList<View>
        {
            public RelativeElementCollection(RelativeLayout layout) : base(layout)
            {
            }

            public void Add(View view, Expression<Func<Rectangle>> bounds)
            {
                if (bounds == null)
                    throw new ArgumentNullException(nameof(bounds));
                SetBoundsConstraint(view, BoundsConstraint.FromExpression(bounds));
                base.Add(view);
            }

            public void Add(View view, Expression<Func<double>> x = null, Expression<Func<double>> y = null, Expression<Func<double>> width = null, Expression<Func<double>> height = null)
            {
                Constraint xc = x == null ? null : Constraint.FromExpression(x), yc = y == null ? null : Constraint.FromExpression(y);
                Constraint wc = width == null ? null : Constraint.FromExpression(width), hc = height == null ? null : Constraint.FromExpression(height);
                Add(view, xc, yc, wc, hc);
            }

            public void Add(View view, Constraint xConstraint = null, Constraint yConstraint = null, Constraint widthConstraint = null, Constraint heightConstraint = null)
            {
                SetXConstraint(view, xConstraint);
                SetYConstraint(view, yConstraint);
                SetWidthConstraint(view, widthConstraint);
                SetHeightConstraint(view, heightConstraint);
                base.Add(view);
            }
        }
    }

    public class ControlTemplate : ElementTemplate
    {
        public ControlTemplate()
        {
        }

        public ControlTemplate(Type type) : base(type)
        {
        }

        public ControlTemplate(Func<object> createTemplate) : base(createTemplate)
        {
        }
    }

    // A layout with one child; ContentView and Frame place their content inside their padding.
    public class TemplatedView : Layout
    {
        /// <summary>
        /// ControlTemplate is only stored in this stub. No template content is built or added as a
        /// child, so children are measured and placed as they are. Xamarin.Forms instead builds the
        /// template and shows the content through it.
        /// </summary>
        public static readonly BindableProperty ControlTemplateProperty = BindableProperty.Create(nameof(ControlTemplate), typeof(ControlTemplate), typeof(TemplatedView), null);

        public ControlTemplate ControlTemplate
        {
            get { return (ControlTemplate)GetValue(ControlTemplateProperty); }
            set { SetValue(ControlTemplateProperty, value); }
        }

        protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
        {
            double width = 0, height = 0;
            foreach (View child in VisibleChildren)
            {
                Size request = child.Measure(InnerWidth(widthConstraint), InnerHeight(heightConstraint), MeasureFlags.IncludeMargins).Request;
                width = Math.Max(width, request.Width);
                height = Math.Max(height, request.Height);
            }
            return new SizeRequest(Pad(new Size(width, height)));
        }

        protected override void LayoutChildren(double x, double y, double width, double height)
        {
            foreach (View child in VisibleChildren)
                LayoutChildIntoBoundingRegion(child, new Rectangle(x, y, width, height));
        }
    }

    [ContentProperty("Content")]
    public class ContentView : TemplatedView
    {
        public static readonly BindableProperty ContentProperty = BindableProperty.Create(nameof(Content), typeof(View), typeof(ContentView), null,
            propertyChanged: (bindable, oldValue, newValue) => ((ContentView)bindable).OnContentChanged((View)oldValue, (View)newValue));

        public View Content
        {
            get { return (View)GetValue(ContentProperty); }
            set { SetValue(ContentProperty, value); }
        }

        void OnContentChanged(View oldValue, View newValue)
        {
            if (oldValue != null)
                RemoveLogicalChild(oldValue);
            if (newValue != null)
                AddLogicalChild(newValue);
        }
    }

    public class Frame : ContentView
    {
        public static readonly BindableProperty BorderColorProperty = BindableProperty.Create(nameof(BorderColor), typeof(Color), typeof(Frame), Color.Default);
        public static readonly BindableProperty HasShadowProperty = BindableProperty.Create(nameof(HasShadow), typeof(bool), typeof(Frame), true);
        public static readonly BindableProperty CornerRadiusProperty = BindableProperty.Create(nameof(CornerRadius), typeof(float), typeof(Frame), -1.0f,
            validateValue: (bindable, value) => (float)value == -1.0f || (float)value >= 0f);
        [Obsolete("OutlineColorProperty is obsolete as of version 3.0.0. Please use BorderColorProperty instead.")]
        public static readonly BindableProperty OutlineColorProperty = BorderColorProperty;

        public Frame()
        {
            Padding = new Thickness(20);
        }

        public Color BorderColor
        {
            get { return (Color)GetValue(BorderColorProperty); }
            set { SetValue(BorderColorProperty, value); }
        }

        [Obsolete("OutlineColor is obsolete as of version 3.0.0. Please use BorderColor instead.")]
        public Color OutlineColor
        {
            get { return BorderColor; }
            set { BorderColor = value; }
        }

        public bool HasShadow
        {
            get { return (bool)GetValue(HasShadowProperty); }
            set { SetValue(HasShadowProperty, value); }
        }

        public float CornerRadius
        {
            get { return (float)GetValue(CornerRadiusProperty); }
            set { SetValue(CornerRadiusProperty, value); }
        }
    }

    public class ScrolledEventArgs : EventArgs
    {
        public ScrolledEventArgs(double x, double y)
        {
            ScrollX = x;
            ScrollY = y;
        }

        public double ScrollX { get; private set; }
        public double ScrollY { get; private set; }
    }

    [ContentProperty("Content")]
    public class ScrollView : Layout
    {
        public static readonly BindableProperty OrientationProperty = BindableProperty.Create(nameof(Orientation), typeof(ScrollOrientation), typeof(ScrollView), ScrollOrientation.Vertical);
        static readonly BindablePropertyKey ScrollXPropertyKey = BindableProperty.CreateReadOnly(nameof(ScrollX), typeof(double), typeof(ScrollView), 0d);
        public static readonly BindableProperty ScrollXProperty = ScrollXPropertyKey.BindableProperty;
        static readonly BindablePropertyKey ScrollYPropertyKey = BindableProperty.CreateReadOnly(nameof(ScrollY), typeof(double), typeof(ScrollView), 0d);
        public static readonly BindableProperty ScrollYProperty = ScrollYPropertyKey.BindableProperty;
        static readonly BindablePropertyKey ContentSizePropertyKey = BindableProperty.CreateReadOnly(nameof(ContentSize), typeof(Size), typeof(ScrollView), default(Size));
        public static readonly BindableProperty ContentSizeProperty = ContentSizePropertyKey.BindableProperty;
        public static readonly BindableProperty HorizontalScrollBarVisibilityProperty = BindableProperty.Create(nameof(HorizontalScrollBarVisibility), typeof(ScrollBarVisibility), typeof(ScrollView), ScrollBarVisibility.Default);
        public static readonly BindableProperty VerticalScrollBarVisibilityProperty = BindableProperty.Create(nameof(VerticalScrollBarVisibility), typeof(ScrollBarVisibility), typeof(ScrollView), ScrollBarVisibility.Default);

        View m_Content;

        public View Content
        {
            get { return m_Content; }
            set
            {
                if (m_Content == value)
                    return;
                OnPropertyChanging();
                if (m_Content != null)
                    RemoveLogicalChild(m_Content);
                m_Content = value;
                if (m_Content != null)
                    AddLogicalChild(m_Content);
                OnPropertyChanged();
            }
        }

        public Size ContentSize => (Size)GetValue(ContentSizeProperty);

        public ScrollOrientation Orientation
        {
            get { return (ScrollOrientation)GetValue(OrientationProperty); }
            set { SetValue(OrientationProperty, value); }
        }

        public double ScrollX => (double)GetValue(ScrollXProperty);
        public double ScrollY => (double)GetValue(ScrollYProperty);

        public ScrollBarVisibility HorizontalScrollBarVisibility
        {
            get { return (ScrollBarVisibility)GetValue(HorizontalScrollBarVisibilityProperty); }
            set { SetValue(HorizontalScrollBarVisibilityProperty, value); }
        }

        public ScrollBarVisibility VerticalScrollBarVisibility
        {
            get { return (ScrollBarVisibility)GetValue(VerticalScrollBarVisibilityProperty); }
            set { SetValue(VerticalScrollBarVisibilityProperty, value); }
        }

        public event EventHandler<ScrolledEventArgs> Scrolled;

        /// <summary>
        /// The animated argument is ignored here. The position is set at once, Scrolled is raised
        /// before the method returns, and the task returned is already complete. In Xamarin.Forms
        /// the platform performs the scroll and the task completes after it.
        /// </summary>
        public Task ScrollToAsync(double x, double y, bool animated)
        {
            SetScrolledPosition(x, y);
            return Task.CompletedTask;
        }

        /// <summary>
        /// The position and animated arguments are ignored in this stub, so the scroll always goes
        /// to the element's summed X and Y up to this view. Xamarin.Forms uses position to choose
        /// where the element ends up in view. An argument that is not a VisualElement just gives a
        /// completed task here.
        /// </summary>
        public Task ScrollToAsync(Element element, ScrollToPosition position, bool animated)
        {
            if (element is VisualElement visual)
            {
                double x = 0, y = 0;
                for (Element e = visual; e != null && e != this; e = e.RealParent)
                {
                    if (e is VisualElement ve)
                    {
                        x += ve.X;
                        y += ve.Y;
                    }
                }
                SetScrolledPosition(x, y);
            }
            return Task.CompletedTask;
        }

        // What the platform reports when the user scrolls.
        public void SetScrolledPosition(double x, double y)
        {
            if (ScrollX == x && ScrollY == y)
                return;
            SetValue(ScrollXPropertyKey, x);
            SetValue(ScrollYPropertyKey, y);
            Scrolled?.Invoke(this, new ScrolledEventArgs(x, y));
        }

        protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
        {
            if (m_Content == null || !m_Content.IsVisible)
                return new SizeRequest(Pad(new Size(0, 0)));
            Size request = MeasureContent(widthConstraint, heightConstraint);
            return new SizeRequest(Pad(request), new Size(40, 40));
        }

        Size MeasureContent(double widthConstraint, double heightConstraint)
        {
            switch (Orientation)
            {
                case ScrollOrientation.Horizontal:
                    return m_Content.Measure(double.PositiveInfinity, InnerHeight(heightConstraint), MeasureFlags.IncludeMargins).Request;
                case ScrollOrientation.Both:
                    return m_Content.Measure(double.PositiveInfinity, double.PositiveInfinity, MeasureFlags.IncludeMargins).Request;
                default:
                    return m_Content.Measure(InnerWidth(widthConstraint), double.PositiveInfinity, MeasureFlags.IncludeMargins).Request;
            }
        }

        protected override void LayoutChildren(double x, double y, double width, double height)
        {
            if (m_Content == null)
                return;
            Size request = MeasureContent(width + Padding.HorizontalThickness, height + Padding.VerticalThickness);
            double contentWidth = Orientation == ScrollOrientation.Vertical ? width : Math.Max(width, request.Width);
            double contentHeight = Orientation == ScrollOrientation.Horizontal ? height : Math.Max(height, request.Height);
            LayoutChildIntoBoundingRegion(m_Content, new Rectangle(x, y, contentWidth, contentHeight));
            SetValue(ContentSizePropertyKey, new Size(contentWidth, contentHeight));
        }
    }
}
