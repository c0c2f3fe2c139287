// Stands in for Xamarin.Forms' templates, cells and ListView: one cell per item (no virtualization), selection and taps as the platform delivers them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;

namespace Xamarin.Forms
{
    [Obsolete("IDataTemplate is obsolete as of version 2.0.0. Please use ElementTemplate instead.")]
    public interface IDataTemplate
    {
        Func<object> LoadTemplate { get; set; }
    }

    public class ElementTemplate
#pragma warning disable 0618
        : IDataTemplate
#pragma warning restore 0618
    {
        internal ElementTemplate()
        {
        }

        internal ElementTemplate(Type type) : this()
        {
            if (type == null)
                throw new ArgumentNullException(nameof(type));
            LoadTemplate = () => Activator.CreateInstance(type);
        }

        internal ElementTemplate(Func<object> loadTemplate) : this()
        {
            LoadTemplate = loadTemplate ?? throw new ArgumentNullException(nameof(loadTemplate));
        }

        // Builds one copy of the template's content (the XAML loader sets it for templates written in XAML).
        public Func<object> LoadTemplate { get; set; }

        public object CreateContent()
        {
            if (LoadTemplate == null)
                throw new InvalidOperationException("LoadTemplate should not be null");
            if (this is DataTemplateSelector)
                throw new InvalidOperationException("Cannot call CreateContent directly on a DataTemplateSelector");
            object item = LoadTemplate();
            SetupContent(item);
            return item;
        }

        internal virtual void SetupContent(object item)
        {
        }
    }

    public class DataTemplate : ElementTemplate
    {
        public DataTemplate()
        {
        }

        public DataTemplate(Type type) : base(type)
        {
        }

        public DataTemplate(Func<object> loadTemplate) : base(loadTemplate)
        {
        }

        public IDictionary<BindableProperty, BindingBase> Bindings { get; } = new Dictionary<BindableProperty, BindingBase>();
        public IDictionary<BindableProperty, object> Values { get; } = new Dictionary<BindableProperty, object>();

        public void SetBinding(BindableProperty property, BindingBase binding)
        {
            if (property == null)
                throw new ArgumentNullException(nameof(property));
            if (binding == null)
                throw new ArgumentNullException(nameof(binding));
            Values.Remove(property);
            Bindings[property] = binding;
        }

        public void SetValue(BindableProperty property, object value)
        {
            if (property == null)
                throw new ArgumentNullException(nameof(property));
            Bindings.Remove(property);
            Values[property] = value;
        }

        internal override void SetupContent(object item)
        {
            if (!(item is BindableObject bindable))
                return;
            foreach (KeyValuePair<BindableProperty, object> value in Values)
                bindable.SetValue(value.Key, value.Value);
            foreach (KeyValuePair<BindableProperty, BindingBase> binding in Bindings)
                bindable.SetBinding(binding.Key, binding.Value);
        }
    }

    public abstract class DataTemplateSelector : DataTemplate
    {
        public DataTemplate SelectTemplate(object item, BindableObject container)
        {
            DataTemplate dataTemplate = OnSelectTemplate(item, container);
            if (dataTemplate is DataTemplateSelector)
                throw new NotSupportedException("DataTemplateSelector.OnSelectTemplate must not return another DataTemplateSelector");
            return dataTemplate;
        }

        protected abstract DataTemplate OnSelectTemplate(object item, BindableObject container);
    }

    public static class DataTemplateExtensions
    {
        public static DataTemplate SelectDataTemplate(this DataTemplate self, object item, BindableObject container)
        {
            return self is DataTemplateSelector selector ? selector.SelectTemplate(item, container) : self;
        }

        public static object CreateContent(this DataTemplate self, object item, BindableObject container)
        {
            return self.SelectDataTemplate(item, container).CreateContent();
        }
    }

    public abstract class Cell : Element
    {
        public const int DefaultCellHeight = 40;

        public static readonly BindableProperty IsEnabledProperty = BindableProperty.Create(nameof(IsEnabled), typeof(bool), typeof(Cell), true);

        double m_Height = -1;
        ObservableCollection<MenuItem> m_ContextActions;

        public IList<MenuItem> ContextActions
        {
            get
            {
                if (m_ContextActions == null)
                {
                    m_ContextActions = new ObservableCollection<MenuItem>();
                    m_ContextActions.CollectionChanged += (s, e) =>
                    {
                        if (e.NewItems != null)
                            foreach (MenuItem item in e.NewItems)
                            {
                                item.Parent = this;
                                SetInheritedBindingContext(item, BindingContext);
                            }
                        if (e.OldItems != null)
                            foreach (MenuItem item in e.OldItems)
                                item.Parent = null;
                    };
                }
                return m_ContextActions;
            }
        }

        public bool HasContextActions => m_ContextActions != null && m_ContextActions.Count > 0 && IsEnabled;

        public bool IsContextActionsLegacyModeEnabled { get; set; }

        public double Height
        {
            get { return m_Height; }
            set
            {
                if (m_Height == value)
                    return;
                OnPropertyChanging();
                m_Height = value;
                OnPropertyChanged();
            }
        }

        public bool IsEnabled
        {
            get { return (bool)GetValue(IsEnabledProperty); }
            set { SetValue(IsEnabledProperty, value); }
        }

        public double RenderHeight
        {
            get
            {
                if (Height > 0)
                    return Height;
                if (RealParent is ListView list)
                    return list.RowHeight > 0 ? list.RowHeight : DefaultCellHeight;
                return DefaultCellHeight;
            }
        }

        public event EventHandler Appearing;
        public event EventHandler Disappearing;
        public event EventHandler ForceUpdateSizeRequested;
        public event EventHandler Tapped;

        public void ForceUpdateSize() => ForceUpdateSizeRequested?.Invoke(this, EventArgs.Empty);

        [EditorBrowsable(EditorBrowsableState.Never)]
        public void SendAppearing()
        {
            OnAppearing();
            Appearing?.Invoke(this, EventArgs.Empty);
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public void SendDisappearing()
        {
            OnDisappearing();
            Disappearing?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void OnAppearing()
        {
        }

        protected virtual void OnDisappearing()
        {
        }

        protected internal virtual void OnTapped() => Tapped?.Invoke(this, EventArgs.Empty);

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            if (m_ContextActions != null)
                foreach (MenuItem item in m_ContextActions)
                    SetInheritedBindingContext(item, BindingContext);
        }
    }

    [ContentProperty("View")]
    public class ViewCell : Cell
    {
        View m_View;

        public View View
        {
            get { return m_View; }
            set
            {
                if (m_View == value)
                    return;
                OnPropertyChanging();
                if (m_View != null)
                    RemoveLogicalChild(m_View);
                m_View = value;
                if (m_View != null)
                    AddLogicalChild(m_View);
                OnPropertyChanged();
                (RealParent as ListView)?.InvalidateLayoutUpwards();
            }
        }
    }

    public class TextCell : Cell
    {
        public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(TextCell), default(ICommand));
        public static readonly BindableProperty CommandParameterProperty = BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(TextCell), default(object));
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(TextCell), default(string));
        public static readonly BindableProperty DetailProperty = BindableProperty.Create(nameof(Detail), typeof(string), typeof(TextCell), default(string));
        public static readonly BindableProperty TextColorProperty = BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(TextCell), Color.Default);
        public static readonly BindableProperty DetailColorProperty = BindableProperty.Create(nameof(DetailColor), typeof(Color), typeof(TextCell), Color.Default);

        public ICommand Command
        {
            get { return (ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }

        public object CommandParameter
        {
            get { return GetValue(CommandParameterProperty); }
            set { SetValue(CommandParameterProperty, value); }
        }

        public string Detail
        {
            get { return (string)GetValue(DetailProperty); }
            set { SetValue(DetailProperty, value); }
        }

        public Color DetailColor
        {
            get { return (Color)GetValue(DetailColorProperty); }
            set { SetValue(DetailColorProperty, value); }
        }

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public Color TextColor
        {
            get { return (Color)GetValue(TextColorProperty); }
            set { SetValue(TextColorProperty, value); }
        }

        protected internal override void OnTapped()
        {
            base.OnTapped();
            ICommand command = Command;
            if (command != null && command.CanExecute(CommandParameter))
                command.Execute(CommandParameter);
        }
    }

    public class ImageCell : TextCell
    {
        public static readonly BindableProperty ImageSourceProperty = BindableProperty.Create(nameof(ImageSource), typeof(ImageSource), typeof(ImageCell), null);

        [TypeConverter(typeof(ImageSourceConverter))]
        public ImageSource ImageSource
        {
            get { return (ImageSource)GetValue(ImageSourceProperty); }
            set { SetValue(ImageSourceProperty, value); }
        }
    }

    public class SwitchCell : Cell
    {
        public static readonly BindableProperty OnProperty = BindableProperty.Create(nameof(On), typeof(bool), typeof(SwitchCell), false, BindingMode.TwoWay,
            propertyChanged: (obj, oldValue, newValue) => ((SwitchCell)obj).OnChanged?.Invoke(obj, new ToggledEventArgs((bool)newValue)));
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(SwitchCell), default(string));

        public bool On
        {
            get { return (bool)GetValue(OnProperty); }
            set { SetValue(OnProperty, value); }
        }

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public event EventHandler<ToggledEventArgs> OnChanged;
    }

    public class MenuItem : Element
    {
        public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(MenuItem), null);
        public static readonly BindableProperty CommandParameterProperty = BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(MenuItem), null);
        public static readonly BindableProperty IsDestructiveProperty = BindableProperty.Create(nameof(IsDestructive), typeof(bool), typeof(MenuItem), false);
        public static readonly BindableProperty IconImageSourceProperty = BindableProperty.Create(nameof(IconImageSource), typeof(ImageSource), typeof(MenuItem), default(ImageSource));
        public static readonly BindableProperty IsEnabledProperty = BindableProperty.Create(nameof(IsEnabled), typeof(bool), typeof(MenuItem), true);
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(MenuItem), null);

        public ICommand Command
        {
            get { return (ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }

        public object CommandParameter
        {
            get { return GetValue(CommandParameterProperty); }
            set { SetValue(CommandParameterProperty, value); }
        }

        public ImageSource IconImageSource
        {
            get { return (ImageSource)GetValue(IconImageSourceProperty); }
            set { SetValue(IconImageSourceProperty, value); }
        }

        public bool IsDestructive
        {
            get { return (bool)GetValue(IsDestructiveProperty); }
            set { SetValue(IsDestructiveProperty, value); }
        }

        public bool IsEnabled
        {
            get { return (bool)GetValue(IsEnabledProperty); }
            set { SetValue(IsEnabledProperty, value); }
        }

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public event EventHandler Clicked;

        // The user chose the item.
        public void Activate()
        {
            if (!IsEnabled)
                return;
            ICommand command = Command;
            if (command != null && command.CanExecute(CommandParameter))
                command.Execute(CommandParameter);
            Clicked?.Invoke(this, EventArgs.Empty);
        }
    }

    public class ToolbarItem : MenuItem
    {
        public ToolbarItem()
        {
        }

        public ToolbarItem(string name, string icon, Action activated, ToolbarItemOrder order = ToolbarItemOrder.Default, int priority = 0)
        {
            Text = name;
            if (!string.IsNullOrEmpty(icon))
                IconImageSource = icon;
            if (activated != null)
                Clicked += (s, e) => activated();
            Order = order;
            Priority = priority;
        }

        public ToolbarItemOrder Order { get; set; }
        public int Priority { get; set; }
    }

    public class SelectedItemChangedEventArgs : EventArgs
    {
        public SelectedItemChangedEventArgs(object selectedItem, int selectedItemIndex)
        {
            SelectedItem = selectedItem;
            SelectedItemIndex = selectedItemIndex;
        }

        public object SelectedItem { get; private set; }
        public int SelectedItemIndex { get; private set; }
    }

    public class ItemTappedEventArgs : EventArgs
    {
        public ItemTappedEventArgs(object group, object item, int itemIndex)
        {
            Group = group;
            Item = item;
            ItemIndex = itemIndex;
        }

        public object Group { get; private set; }
        public object Item { get; private set; }
        public int ItemIndex { get; private set; }
    }

    public sealed class ItemVisibilityEventArgs : EventArgs
    {
        public ItemVisibilityEventArgs(object item, int itemIndex)
        {
            Item = item;
            ItemIndex = itemIndex;
        }

        public object Item { get; private set; }
        public int ItemIndex { get; private set; }
    }

    public abstract class ItemsView<TVisual> : View where TVisual : BindableObject
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(ItemsView<TVisual>), null,
            propertyChanged: (bindable, oldValue, newValue) => ((ItemsView<TVisual>)bindable).OnItemsSourceChanged((IEnumerable)oldValue, (IEnumerable)newValue));
        public static readonly BindableProperty ItemTemplateProperty = BindableProperty.Create(nameof(ItemTemplate), typeof(DataTemplate), typeof(ItemsView<TVisual>), null,
            validateValue: (b, v) => ((ItemsView<TVisual>)b).ValidateItemTemplate((DataTemplate)v),
            propertyChanged: (bindable, oldValue, newValue) => ((ItemsView<TVisual>)bindable).OnItemTemplateChanged());

        internal ItemsView()
        {
        }

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public DataTemplate ItemTemplate
        {
            get { return (DataTemplate)GetValue(ItemTemplateProperty); }
            set { SetValue(ItemTemplateProperty, value); }
        }

        protected virtual TVisual CreateDefault(object item) => default(TVisual);

        protected virtual void SetupContent(TVisual content, int index)
        {
        }

        protected virtual void UnhookContent(TVisual content)
        {
        }

        internal virtual bool ValidateItemTemplate(DataTemplate template) => true;

        internal virtual void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
        {
        }

        internal virtual void OnItemTemplateChanged()
        {
        }
    }

    public class ListView : ItemsView<Cell>
    {
        public static readonly BindableProperty IsPullToRefreshEnabledProperty = BindableProperty.Create(nameof(IsPullToRefreshEnabled), typeof(bool), typeof(ListView), false);
        public static readonly BindableProperty IsRefreshingProperty = BindableProperty.Create(nameof(IsRefreshing), typeof(bool), typeof(ListView), false, BindingMode.TwoWay);
        public static readonly BindableProperty RefreshCommandProperty = BindableProperty.Create(nameof(RefreshCommand), typeof(ICommand), typeof(ListView), null);
        public static readonly BindableProperty HeaderProperty = BindableProperty.Create(nameof(Header), typeof(object), typeof(ListView), null,
            propertyChanged: (bindable, oldValue, newValue) => ((ListView)bindable).OnDecorationChanged((Element)oldValue.AsElement(), (Element)newValue.AsElement()));
        public static readonly BindableProperty HeaderTemplateProperty = BindableProperty.Create(nameof(HeaderTemplate), typeof(DataTemplate), typeof(ListView), null);
        public static readonly BindableProperty FooterProperty = BindableProperty.Create(nameof(Footer), typeof(object), typeof(ListView), null,
            propertyChanged: (bindable, oldValue, newValue) => ((ListView)bindable).OnDecorationChanged((Element)oldValue.AsElement(), (Element)newValue.AsElement()));
        public static readonly BindableProperty FooterTemplateProperty = BindableProperty.Create(nameof(FooterTemplate), typeof(DataTemplate), typeof(ListView), null);
        public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(ListView), null, BindingMode.OneWayToSource,
            propertyChanged: OnSelectedItemChanged);
        public static readonly BindableProperty SelectionModeProperty = BindableProperty.Create(nameof(SelectionMode), typeof(ListViewSelectionMode), typeof(ListView), ListViewSelectionMode.Single);
        public static readonly BindableProperty HasUnevenRowsProperty = BindableProperty.Create(nameof(HasUnevenRows), typeof(bool), typeof(ListView), false);
        public static readonly BindableProperty RowHeightProperty = BindableProperty.Create(nameof(RowHeight), typeof(int), typeof(ListView), -1);
        public static readonly BindableProperty GroupHeaderTemplateProperty = BindableProperty.Create(nameof(GroupHeaderTemplate), typeof(DataTemplate), typeof(ListView), null);
        public static readonly BindableProperty IsGroupingEnabledProperty = BindableProperty.Create(nameof(IsGroupingEnabled), typeof(bool), typeof(ListView), false,
            propertyChanged: (bindable, oldValue, newValue) => ((ListView)bindable).RebuildCells());
        public static readonly BindableProperty SeparatorVisibilityProperty = BindableProperty.Create(nameof(SeparatorVisibility), typeof(SeparatorVisibility), typeof(ListView), SeparatorVisibility.Default);
        public static readonly BindableProperty SeparatorColorProperty = BindableProperty.Create(nameof(SeparatorColor), typeof(Color), typeof(ListView), Color.Default);
        public static readonly BindableProperty RefreshControlColorProperty = BindableProperty.Create(nameof(RefreshControlColor), typeof(Color), typeof(ListView), Color.Default);
        public static readonly BindableProperty HorizontalScrollBarVisibilityProperty = BindableProperty.Create(nameof(HorizontalScrollBarVisibility), typeof(ScrollBarVisibility), typeof(ListView), ScrollBarVisibility.Default);
        public static readonly BindableProperty VerticalScrollBarVisibilityProperty = BindableProperty.Create(nameof(VerticalScrollBarVisibility), typeof(ScrollBarVisibility), typeof(ListView), ScrollBarVisibility.Default);

        // The realized rows: the cell of each item (with group header cells when grouping).
        readonly List<Row> m_Rows = new List<Row>();
        INotifyCollectionChanged m_ObservedSource;
        readonly List<INotifyCollectionChanged> m_ObservedGroups = new List<INotifyCollectionChanged>();
        Element m_HeaderElement;
        Element m_FooterElement;
        BindingBase m_GroupDisplayBinding;
        BindingBase m_GroupShortNameBinding;
        int m_PreviousGroupSelected = -1;
        int m_PreviousRowSelected = -1;

        sealed class Row
        {
            public Cell Cell;
            public object Item;
            public int Group;
            public int IndexInGroup;    // -1 for a group header
        }

        public ListView()
        {
            VerticalOptions = HorizontalOptions = LayoutOptions.FillAndExpand;
        }

        public ListView(ListViewCachingStrategy cachingStrategy) : this()
        {
            CachingStrategy = cachingStrategy;
        }

        /// <summary>
        /// The strategy is only stored here and changes nothing, while in Xamarin.Forms the
        /// RecycleElement strategy has the platform reuse cells as rows scroll.
        /// </summary>
        public ListViewCachingStrategy CachingStrategy { get; private set; }

        public object Footer
        {
            get { return GetValue(FooterProperty); }
            set { SetValue(FooterProperty, value); }
        }

        public DataTemplate FooterTemplate
        {
            get { return (DataTemplate)GetValue(FooterTemplateProperty); }
            set { SetValue(FooterTemplateProperty, value); }
        }

        public BindingBase GroupDisplayBinding
        {
            get { return m_GroupDisplayBinding; }
            set
            {
                if (m_GroupDisplayBinding == value)
                    return;
                OnPropertyChanging();
                m_GroupDisplayBinding = value;
                RebuildCells();
                OnPropertyChanged();
            }
        }

        public DataTemplate GroupHeaderTemplate
        {
            get { return (DataTemplate)GetValue(GroupHeaderTemplateProperty); }
            set { SetValue(GroupHeaderTemplateProperty, value); }
        }

        public BindingBase GroupShortNameBinding
        {
            get { return m_GroupShortNameBinding; }
            set
            {
                OnPropertyChanging();
                m_GroupShortNameBinding = value;
                OnPropertyChanged();
            }
        }

        public bool HasUnevenRows
        {
            get { return (bool)GetValue(HasUnevenRowsProperty); }
            set { SetValue(HasUnevenRowsProperty, value); }
        }

        public object Header
        {
            get { return GetValue(HeaderProperty); }
            set { SetValue(HeaderProperty, value); }
        }

        public DataTemplate HeaderTemplate
        {
            get { return (DataTemplate)GetValue(HeaderTemplateProperty); }
            set { SetValue(HeaderTemplateProperty, value); }
        }

        public bool IsGroupingEnabled
        {
            get { return (bool)GetValue(IsGroupingEnabledProperty); }
            set { SetValue(IsGroupingEnabledProperty, value); }
        }

        public bool IsPullToRefreshEnabled
        {
            get { return (bool)GetValue(IsPullToRefreshEnabledProperty); }
            set { SetValue(IsPullToRefreshEnabledProperty, value); }
        }

        public bool IsRefreshing
        {
            get { return (bool)GetValue(IsRefreshingProperty); }
            set { SetValue(IsRefreshingProperty, value); }
        }

        public ICommand RefreshCommand
        {
            get { return (ICommand)GetValue(RefreshCommandProperty); }
            set { SetValue(RefreshCommandProperty, value); }
        }

        public Color RefreshControlColor
        {
            get { return (Color)GetValue(RefreshControlColorProperty); }
            set { SetValue(RefreshControlColorProperty, value); }
        }

        public int RowHeight
        {
            get { return (int)GetValue(RowHeightProperty); }
            set { SetValue(RowHeightProperty, value); }
        }

        public object SelectedItem
        {
            get { return GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }

        public ListViewSelectionMode SelectionMode
        {
            get { return (ListViewSelectionMode)GetValue(SelectionModeProperty); }
            set { SetValue(SelectionModeProperty, value); }
        }

        public Color SeparatorColor
        {
            get { return (Color)GetValue(SeparatorColorProperty); }
            set { SetValue(SeparatorColorProperty, value); }
        }

        public SeparatorVisibility SeparatorVisibility
        {
            get { return (SeparatorVisibility)GetValue(SeparatorVisibilityProperty); }
            set { SetValue(SeparatorVisibilityProperty, value); }
        }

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

        // The cells of the items, in order (group header cells excluded).
        public IReadOnlyList<Cell> Cells => m_Rows.Where(r => r.IndexInGroup >= 0).Select(r => r.Cell).ToList();

        public event EventHandler<ItemVisibilityEventArgs> ItemAppearing;
        public event EventHandler<ItemVisibilityEventArgs> ItemDisappearing;
        public event EventHandler<SelectedItemChangedEventArgs> ItemSelected;
        public event EventHandler<ItemTappedEventArgs> ItemTapped;
        public event EventHandler Refreshing;
        public event EventHandler<ScrolledEventArgs> Scrolled;

        public void BeginRefresh()
        {
            if (IsRefreshing)
                return;
            IsRefreshing = true;
            ICommand command = RefreshCommand;
            if (command != null && command.CanExecute(null))
                command.Execute(null);
            Refreshing?.Invoke(this, EventArgs.Empty);
        }

        public void EndRefresh() => IsRefreshing = false;

        /// <summary>
        /// Does nothing in this stub: the list neither moves nor raises any event. In
        /// Xamarin.Forms, ScrollTo asks the platform renderer to scroll the item into view.
        /// </summary>
        public void ScrollTo(object item, ScrollToPosition position, bool animated)
        {
        }

        /// <summary>
        /// Also does nothing here, unlike Xamarin.Forms, where this overload asks the renderer to
        /// scroll to the item within the given group.
        /// </summary>
        public void ScrollTo(object item, object group, ScrollToPosition position, bool animated)
        {
        }

        // The user tapped the row of an item (index in the whole list).
        public void NotifyRowTapped(int index, Cell cell = null)
        {
            if (IsGroupingEnabled)
            {
                List<Row> rows = m_Rows.Where(r => r.IndexInGroup >= 0).ToList();
                if (index < 0 || index >= rows.Count)
                    return;
                NotifyRowTapped(rows[index].Group, rows[index].IndexInGroup, cell);
            }
            else
                NotifyRowTapped(0, index, cell);
        }

        public void NotifyRowTapped(int groupIndex, int inGroupIndex, Cell cell = null)
        {
            Row row = m_Rows.FirstOrDefault(r => r.Group == groupIndex && r.IndexInGroup == inGroupIndex);
            if (row == null)
                return;
            bool changed = m_PreviousGroupSelected != groupIndex || m_PreviousRowSelected != inGroupIndex;
            m_PreviousRowSelected = inGroupIndex;
            m_PreviousGroupSelected = groupIndex;
            if (cell == null)
                cell = row.Cell;
            if (SelectionMode != ListViewSelectionMode.None)
                SetValueCore(SelectedItemProperty, row.Item, manual: true, fromBinding: false, raiseOnEqual: changed);
            cell?.OnTapped();
            object group = null;
            if (IsGroupingEnabled)
                group = ItemsSource?.Cast<object>().ElementAtOrDefault(groupIndex);
            ItemTapped?.Invoke(this, new ItemTappedEventArgs(group, row.Item, GlobalIndexOf(row.Item)));
        }

        // Taps the row of an item, as the user would.
        public bool TapItem(object item)
        {
            Row row = m_Rows.FirstOrDefault(r => r.IndexInGroup >= 0 && Equals(r.Item, item));
            if (row == null)
                return false;
            NotifyRowTapped(row.Group, row.IndexInGroup, row.Cell);
            return true;
        }

        public void SendScrolled(ScrolledEventArgs args) => Scrolled?.Invoke(this, args);

        public void SendCellAppearing(Cell cell)
        {
            cell.SendAppearing();
            ItemAppearing?.Invoke(this, new ItemVisibilityEventArgs(cell.BindingContext, GlobalIndexOf(cell.BindingContext)));
        }

        public void SendCellDisappearing(Cell cell)
        {
            cell.SendDisappearing();
            ItemDisappearing?.Invoke(this, new ItemVisibilityEventArgs(cell.BindingContext, GlobalIndexOf(cell.BindingContext)));
        }

        int GlobalIndexOf(object item)
        {
            int index = 0;
            foreach (Row row in m_Rows)
            {
                if (row.IndexInGroup < 0)
                    continue;
                if (Equals(row.Item, item))
                    return index;
                index++;
            }
            return -1;
        }

        static void OnSelectedItemChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var list = (ListView)bindable;
            list.ItemSelected?.Invoke(list, new SelectedItemChangedEventArgs(newValue, list.GlobalIndexOf(newValue)));
        }

        protected override Cell CreateDefault(object item)
        {
            string text = null;
            if (item != null)
                text = item.ToString();
            return new TextCell { Text = text };
        }

        internal override void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
        {
            if (m_ObservedSource != null)
                m_ObservedSource.CollectionChanged -= OnSourceCollectionChanged;
            m_ObservedSource = newValue as INotifyCollectionChanged;
            if (m_ObservedSource != null)
                m_ObservedSource.CollectionChanged += OnSourceCollectionChanged;
            RebuildCells();
        }

        internal override void OnItemTemplateChanged() => RebuildCells();

        void OnSourceCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (Device.IsInvokeRequired)
            {
                Device.BeginInvokeOnMainThread(() => OnSourceCollectionChanged(sender, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset)));
                return;
            }
            if (IsGroupingEnabled)
            {
                RebuildCells();
                return;
            }
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add when e.NewStartingIndex >= 0 && e.NewStartingIndex <= m_Rows.Count:
                    {
                        int index = e.NewStartingIndex;
                        foreach (object item in e.NewItems)
                            InsertRow(index++, item, 0);
                        RenumberRows();
                        break;
                    }
                case NotifyCollectionChangedAction.Remove when e.OldStartingIndex >= 0 && e.OldStartingIndex + e.OldItems.Count <= m_Rows.Count:
                    for (int i = 0; i < e.OldItems.Count; i++)
                        RemoveRow(e.OldStartingIndex);
                    RenumberRows();
                    break;
                default:
                    RebuildCells();
                    break;
            }
            InvalidateMeasure();
        }

        void RebuildCells()
        {
            foreach (INotifyCollectionChanged group in m_ObservedGroups)
                group.CollectionChanged -= OnSourceCollectionChanged;
            m_ObservedGroups.Clear();
            while (m_Rows.Count > 0)
                RemoveRow(m_Rows.Count - 1);
            IEnumerable source = ItemsSource;
            if (source != null)
            {
                if (IsGroupingEnabled)
                {
                    int groupIndex = 0;
                    foreach (object group in source)
                    {
                        m_Rows.Add(CreateGroupHeader(group, groupIndex));
                        if (group is INotifyCollectionChanged observable)
                        {
                            observable.CollectionChanged += OnSourceCollectionChanged;
                            m_ObservedGroups.Add(observable);
                        }
                        if (group is IEnumerable items)
                        {
                            int index = 0;
                            foreach (object item in items)
                                InsertRow(m_Rows.Count, item, groupIndex, index++);
                        }
                        groupIndex++;
                    }
                }
                else
                {
                    foreach (object item in source)
                        InsertRow(m_Rows.Count, item, 0);
                }
            }
            RenumberRows();
            InvalidateMeasure();
        }

        Row CreateGroupHeader(object group, int groupIndex)
        {
            Cell cell;
            if (GroupHeaderTemplate != null)
                cell = (Cell)GroupHeaderTemplate.CreateContent(group, this);
            else
            {
                var headerCell = new TextCell();
                if (GroupDisplayBinding != null)
                    headerCell.SetBinding(TextCell.TextProperty, GroupDisplayBinding);
                else
                    headerCell.Text = group?.ToString();
                cell = headerCell;
            }
            cell.BindingContext = group;
            AddLogicalChild(cell);
            return new Row { Cell = cell, Item = group, Group = groupIndex, IndexInGroup = -1 };
        }

        void InsertRow(int position, object item, int group, int indexInGroup = 0)
        {
            Cell cell = ItemTemplate != null ? (Cell)ItemTemplate.CreateContent(item, this) : CreateDefault(item);
            cell.BindingContext = item;
            m_Rows.Insert(position, new Row { Cell = cell, Item = item, Group = group, IndexInGroup = indexInGroup });
            InsertLogicalChild(position + (m_HeaderElement != null ? 1 : 0), cell);
            SetupContent(cell, position);
        }

        void RemoveRow(int position)
        {
            Row row = m_Rows[position];
            m_Rows.RemoveAt(position);
            UnhookContent(row.Cell);
            RemoveLogicalChild(row.Cell);
        }

        void RenumberRows()
        {
            if (IsGroupingEnabled)
                return;
            for (int i = 0; i < m_Rows.Count; i++)
                m_Rows[i].IndexInGroup = i;
        }

        void OnDecorationChanged(Element oldValue, Element newValue)
        {
            if (oldValue != null)
                RemoveLogicalChild(oldValue);
            if (m_HeaderElement == oldValue)
                m_HeaderElement = null;
            if (m_FooterElement == oldValue)
                m_FooterElement = null;
            if (newValue == null)
                return;
            if (Header == (object)newValue)
            {
                m_HeaderElement = newValue;
                InsertLogicalChild(0, newValue);
            }
            else
            {
                m_FooterElement = newValue;
                AddLogicalChild(newValue);
            }
        }

        double RowHeightOf(Row row, double width)
        {
            if (row.Cell.Height > 0)
                return row.Cell.Height;
            if (HasUnevenRows && row.Cell is ViewCell viewCell && viewCell.View != null)
                return viewCell.View.Measure(width, double.PositiveInfinity, MeasureFlags.IncludeMargins).Request.Height;
            return RowHeight > 0 ? RowHeight : Cell.DefaultCellHeight;
        }

        /// <summary>
        /// Adds up the header, every row and the footer, using 200 as the width when the width is
        /// unbounded. Xamarin.Forms does not measure rows: it requests the item count times
        /// RowHeight for a flat list with a fixed positive RowHeight, and otherwise a size taken
        /// from the screen.
        /// </summary>
        protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
        {
            double width = double.IsInfinity(widthConstraint) ? 200 : widthConstraint;
            double height = 0;
            if (m_HeaderElement is View header)
                height += header.Measure(width, double.PositiveInfinity, MeasureFlags.IncludeMargins).Request.Height;
            foreach (Row row in m_Rows)
                height += RowHeightOf(row, width);
            if (m_FooterElement is View footer)
                height += footer.Measure(width, double.PositiveInfinity, MeasureFlags.IncludeMargins).Request.Height;
            return new SizeRequest(new Size(width, height), new Size(40, 40));
        }

        internal override void LayoutChildrenCore(Rectangle bounds)
        {
            double y = 0;
            if (m_HeaderElement is View header)
            {
                double h = header.Measure(bounds.Width, double.PositiveInfinity, MeasureFlags.IncludeMargins).Request.Height;
                Xamarin.Forms.Layout.LayoutChildIntoBoundingRegion(header, new Rectangle(0, y, bounds.Width, h));
                y += h;
            }
            foreach (Row row in m_Rows)
            {
                double h = RowHeightOf(row, bounds.Width);
                if (row.Cell is ViewCell viewCell && viewCell.View != null)
                    Xamarin.Forms.Layout.LayoutChildIntoBoundingRegion(viewCell.View, new Rectangle(0, y, bounds.Width, h));
                y += h;
            }
            if (m_FooterElement is View footer)
            {
                double h = footer.Measure(bounds.Width, double.PositiveInfinity, MeasureFlags.IncludeMargins).Request.Height;
                Xamarin.Forms.Layout.LayoutChildIntoBoundingRegion(footer, new Rectangle(0, y, bounds.Width, h));
            }
        }
    }

    internal static class DecorationExtensions
    {
        // A ListView header or footer given as an element (a plain object would go through its template).
        public static object AsElement(this object value) => value as Element;
    }
}
