// STAND-IN for DevExpress.Xpf.Docking (not served here). A plain, fixed layout: a LayoutGroup lays its items
// side by side in a Grid sized by ItemWidth/ItemHeight, a DocumentGroup shows its documents as tabs, a
// LayoutPanel shows its caption above its content. Nothing floats or docks; Hide collapses an item to a tab
// with its caption, Restore (or a click on that tab) shows it again, Close takes it out of its group.
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using DevExpress.Xpf.Docking.Base;

namespace DevExpress.Xpf.Docking
{
    public abstract class BaseLayoutItem : ContentControl
    {
        public static readonly DependencyProperty CaptionProperty =
            DependencyProperty.Register(nameof(Caption), typeof(object), typeof(BaseLayoutItem));
        public static readonly DependencyProperty ShowCaptionProperty =
            DependencyProperty.Register(nameof(ShowCaption), typeof(bool), typeof(BaseLayoutItem), new PropertyMetadata(true));
        public static readonly DependencyProperty ItemWidthProperty =
            DependencyProperty.Register(nameof(ItemWidth), typeof(GridLength), typeof(BaseLayoutItem),
                new PropertyMetadata(new GridLength(1, GridUnitType.Star), OnSizeChanged));
        public static readonly DependencyProperty ItemHeightProperty =
            DependencyProperty.Register(nameof(ItemHeight), typeof(GridLength), typeof(BaseLayoutItem),
                new PropertyMetadata(new GridLength(1, GridUnitType.Star), OnSizeChanged));

        public object Caption { get => GetValue(CaptionProperty); set => SetValue(CaptionProperty, value); }
        public bool ShowCaption { get => (bool)GetValue(ShowCaptionProperty); set => SetValue(ShowCaptionProperty, value); }
        public GridLength ItemWidth { get => (GridLength)GetValue(ItemWidthProperty); set => SetValue(ItemWidthProperty, value); }
        public GridLength ItemHeight { get => (GridLength)GetValue(ItemHeightProperty); set => SetValue(ItemHeightProperty, value); }
        /// <summary>
        /// The stub only stores these three flags and none of its code reads them, so Close, Hide
        /// and floating behave the same whatever they hold; in DevExpress they decide whether the
        /// item may be closed, floated or hidden.
        /// </summary>
        public bool AllowClose { get; set; } = true;
        public bool AllowFloat { get; set; } = true;
        public bool AllowHide { get; set; } = true;

        /// <summary>The group that holds this item (not its visual parent).</summary>
        public new LayoutGroup Parent { get; internal set; }

        /// <summary>Where a closed item goes back to on Restore.</summary>
        internal LayoutGroup LastParent;

        private static void OnSizeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
            => ((BaseLayoutItem)d).Parent?.Rebuild();
    }

    [ContentProperty(nameof(Items))]
    public class LayoutGroup : BaseLayoutItem
    {
        public static readonly DependencyProperty OrientationProperty =
            DependencyProperty.Register(nameof(Orientation), typeof(Orientation), typeof(LayoutGroup),
                new PropertyMetadata(Orientation.Horizontal, (d, e) => ((LayoutGroup)d).Rebuild()));

        public ObservableCollection<BaseLayoutItem> Items { get; } = new ObservableCollection<BaseLayoutItem>();

        public Orientation Orientation { get => (Orientation)GetValue(OrientationProperty); set => SetValue(OrientationProperty, value); }

        private BaseLayoutItem _selectedItem;
        public BaseLayoutItem SelectedItem
        {
            get => _selectedItem;
            set { _selectedItem = value; OnSelectedItemChanged(); }
        }

        internal DockLayoutManager Manager
        {
            get
            {
                for (LayoutGroup g = this; g != null; g = g.Parent)
                    if (g.Owner != null) return g.Owner;
                return null;
            }
        }

        internal DockLayoutManager Owner;

        public LayoutGroup()
        {
            Items.CollectionChanged += OnItemsChanged;
        }

        private void OnItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
                foreach (BaseLayoutItem item in e.OldItems)
                    if (item.Parent == this) item.Parent = null;
            foreach (var item in Items)
            {
                item.Parent = this;
                item.LastParent = this;
            }
            if (_selectedItem == null || !Items.Contains(_selectedItem))
                _selectedItem = Items.FirstOrDefault(i => i.Visibility == Visibility.Visible);
            Rebuild();
        }

        protected virtual void OnSelectedItemChanged() { }

        internal virtual void Rebuild()
        {
            var grid = Content as System.Windows.Controls.Grid ?? new System.Windows.Controls.Grid();
            grid.Children.Clear();
            grid.RowDefinitions.Clear();
            grid.ColumnDefinitions.Clear();
            bool horizontal = Orientation == Orientation.Horizontal;
            for (int i = 0; i < Items.Count; i++)
            {
                var item = Items[i];
                bool hidden = item.Visibility == Visibility.Collapsed;
                var size = hidden ? GridLength.Auto : horizontal ? item.ItemWidth : item.ItemHeight;
                if (horizontal) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = size });
                else grid.RowDefinitions.Add(new RowDefinition { Height = size });
                Place(grid, item, i, horizontal);
                if (hidden)
                {
                    // A hidden (auto-hidden) item leaves a tab with its caption; clicking it shows the item again.
                    var tab = new Button { Content = item.Caption, Padding = new Thickness(4, 1, 4, 1) };
                    tab.Click += (s, e) => Manager?.DockController.Restore(item);
                    Place(grid, tab, i, horizontal);
                }
            }
            Content = grid;
        }

        private static void Place(System.Windows.Controls.Grid grid, UIElement element, int index, bool horizontal)
        {
            if (horizontal) System.Windows.Controls.Grid.SetColumn(element, index); else System.Windows.Controls.Grid.SetRow(element, index);
            grid.Children.Add(element);
        }
    }

    public class DocumentGroup : LayoutGroup
    {
        // No page background of its own, so the panels' labels show on the window's theme colour.
        private readonly TabControl _tabs = new TabControl { Background = null };
        private bool _syncing;

        public DocumentGroup()
        {
            Content = _tabs;
            _tabs.SelectionChanged += (s, e) =>
            {
                if (_syncing || e.Source != _tabs) return;
                var item = (_tabs.SelectedItem as TabItem)?.Content as BaseLayoutItem;
                base.SelectedItem = item;
                Manager?.RaiseSelectionChanged(item);
            };
        }

        internal override void Rebuild()
        {
            _syncing = true;
            try
            {
                foreach (TabItem old in _tabs.Items) old.Content = null;
                _tabs.Items.Clear();
                foreach (var item in Items)
                {
                    var tab = new TabItem { Content = item, Visibility = item.Visibility };
                    tab.SetBinding(HeaderedContentControl.HeaderProperty, new Binding(nameof(Caption)) { Source = item });
                    _tabs.Items.Add(tab);
                }
                SelectTab();
            }
            finally { _syncing = false; }
        }

        protected override void OnSelectedItemChanged()
        {
            _syncing = true;
            try { SelectTab(); }
            finally { _syncing = false; }
        }

        private void SelectTab()
        {
            _tabs.SelectedItem = _tabs.Items.Cast<TabItem>().FirstOrDefault(t => t.Content == SelectedItem);
        }
    }

    public class LayoutPanel : BaseLayoutItem
    {
        public LayoutPanel()
        {
            if (this is DocumentPanel) return;
            // Caption above the content, hidden when ShowCaption is false.
            var dock = new FrameworkElementFactory(typeof(DockPanel));
            var caption = new FrameworkElementFactory(typeof(TextBlock));
            caption.SetValue(DockPanel.DockProperty, Dock.Top);
            caption.SetValue(MarginProperty, new Thickness(4, 2, 4, 2));
            caption.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
            caption.SetBinding(TextBlock.TextProperty, new Binding(nameof(Caption)) { RelativeSource = RelativeSource.TemplatedParent });
            caption.SetBinding(VisibilityProperty, new Binding(nameof(ShowCaption))
            {
                RelativeSource = RelativeSource.TemplatedParent,
                Converter = new BooleanToVisibilityConverter()
            });
            dock.AppendChild(caption);
            dock.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            Template = new ControlTemplate(typeof(LayoutPanel)) { VisualTree = dock };
        }
    }

    public class DocumentPanel : LayoutPanel
    {
    }

    public class DockController
    {
        private readonly DockLayoutManager _manager;

        internal DockController(DockLayoutManager manager) => _manager = manager;

        public void Hide(BaseLayoutItem item)
        {
            item.Visibility = Visibility.Collapsed;
            Refresh(item);
        }

        public void Restore(BaseLayoutItem item)
        {
            if (item.Parent == null && item.LastParent != null)
                item.LastParent.Items.Add(item);
            item.Visibility = Visibility.Visible;
            Refresh(item);
        }

        /// <summary>
        /// DevExpress keeps a closed panel in the manager's ClosedPanels collection, and Restore
        /// brings it back from there. This stub keeps no such list: the item only leaves its
        /// group's Items, and Restore finds it again through LastParent. If a closing handler sets
        /// Cancel, or the item has no group, nothing is removed and DockItemClosed is not raised.
        /// </summary>
        public void Close(BaseLayoutItem item)
        {
            var args = new ItemCancelEventArgs(item);
            _manager.RaiseClosing(args);
            if (args.Cancel || item.Parent == null) return;
            item.Parent.Items.Remove(item);
            _manager.RaiseClosed(item);
        }

        private static void Refresh(BaseLayoutItem item)
        {
            var group = item.Parent;
            if (group == null) return;
            if (item.Visibility == Visibility.Collapsed && group.SelectedItem == item)
                group.SelectedItem = group.Items.FirstOrDefault(i => i.Visibility == Visibility.Visible);
            group.Rebuild();
        }
    }

    [ContentProperty(nameof(LayoutRoot))]
    public class DockLayoutManager : ContentControl
    {
        private LayoutGroup _layoutRoot;

        public DockLayoutManager()
        {
            DockController = new DockController(this);
        }

        public DockController DockController { get; }

        public LayoutGroup LayoutRoot
        {
            get => _layoutRoot;
            set
            {
                if (_layoutRoot != null) _layoutRoot.Owner = null;
                _layoutRoot = value;
                if (value != null) value.Owner = this;
                Content = value;
            }
        }

        public event DockItemCancelEventHandler DockItemClosing;
        public event DockItemClosedEventHandler DockItemClosed;
        public event DockItemEventHandler DockItemActivated;
        public event LayoutItemSelectionChangedEventHandler LayoutItemSelectionChanged;

        /// <summary>Shows the item, selects it in its group and raises DockItemActivated.</summary>
        public void Activate(BaseLayoutItem item)
        {
            if (item == null) return;
            if (item.Visibility != Visibility.Visible) DockController.Restore(item);
            if (item.Parent != null) item.Parent.SelectedItem = item;
            item.Focus();
            DockItemActivated?.Invoke(this, new DockItemActivatedEventArgs(item));
        }

        internal void RaiseClosing(ItemCancelEventArgs e) => DockItemClosing?.Invoke(this, e);

        internal void RaiseClosed(BaseLayoutItem item) => DockItemClosed?.Invoke(this, new DockItemClosedEventArgs(item));

        internal void RaiseSelectionChanged(BaseLayoutItem item)
        {
            if (item != null) LayoutItemSelectionChanged?.Invoke(this, new LayoutItemSelectionChangedEventArgs(item, true));
        }
    }

    public delegate void DockItemCancelEventHandler(object sender, ItemCancelEventArgs e);
    public delegate void DockItemClosedEventHandler(object sender, DockItemClosedEventArgs e);
    public delegate void DockItemEventHandler(object sender, DockItemActivatedEventArgs e);
    public delegate void LayoutItemSelectionChangedEventHandler(object sender, LayoutItemSelectionChangedEventArgs e);
}

namespace DevExpress.Xpf.Docking.Base
{
    public class ItemEventArgs : EventArgs
    {
        public ItemEventArgs(BaseLayoutItem item) => Item = item;
        public BaseLayoutItem Item { get; }
    }

    public class ItemCancelEventArgs : ItemEventArgs
    {
        public ItemCancelEventArgs(BaseLayoutItem item) : base(item) { }
        public bool Cancel { get; set; }
    }

    public class DockItemClosedEventArgs : ItemEventArgs
    {
        public DockItemClosedEventArgs(BaseLayoutItem item) : base(item) { }
    }

    public class DockItemActivatedEventArgs : ItemEventArgs
    {
        public DockItemActivatedEventArgs(BaseLayoutItem item) : base(item) { }
    }

    public class LayoutItemSelectionChangedEventArgs : ItemEventArgs
    {
        public LayoutItemSelectionChangedEventArgs(BaseLayoutItem item, bool selected) : base(item) => Selected = selected;
        public bool Selected { get; }
    }
}
