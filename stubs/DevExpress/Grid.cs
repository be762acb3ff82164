// STAND-IN for DevExpress.Xpf.Grid (not served here). GridControl shows its rows in a plain WPF DataGrid over a
// private collection view: its GridColumns become DataGrid template columns (check box for bool fields, combo box
// for ComboBoxEditSettings, text otherwise), columns with a GroupIndex group the rows under expanders. Row handles
// follow the grid's own convention: a data row's handle is its index in ItemsSource, group rows have negative
// handles, int.MinValue is no row. Cells bind to the row itself, so a "RowData.Row." prefix in a cell style's
// triggers is dropped.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using DevExpress.Utils;
using DevExpress.Xpf.Editors;
using DevExpress.Xpf.Editors.Settings;

namespace DevExpress.Xpf.Grid
{
    public enum AutoGenerateColumnsMode { None, AddNew, RemoveOld }
    public enum MultiSelectMode { None, Row }
    public enum GridViewNavigationStyle { Cell }
    public enum FixedStyle { None, Left }

    [TypeConverter(typeof(GridColumnWidthConverter))]
    public struct GridColumnWidth
    {
        public GridColumnWidth(double value, GridColumnUnitType unitType = GridColumnUnitType.Pixel)
        {
            Value = value;
            UnitType = unitType;
        }

        public double Value { get; }
        public GridColumnUnitType UnitType { get; }

        internal DataGridLength ToDataGridLength()
            => UnitType == GridColumnUnitType.Star ? new DataGridLength(Value, DataGridLengthUnitType.Star) : new DataGridLength(Value);
    }

    public enum GridColumnUnitType { Pixel, Star }

    public sealed class GridColumnWidthConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) => sourceType == typeof(string);

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            string text = ((string)value).Trim();
            if (text.EndsWith("*"))
            {
                string factor = text.TrimEnd('*');
                return new GridColumnWidth(factor.Length == 0 ? 1 : double.Parse(factor, CultureInfo.InvariantCulture), GridColumnUnitType.Star);
            }
            return new GridColumnWidth(double.Parse(text, CultureInfo.InvariantCulture));
        }
    }

    public class GridColumn : FrameworkContentElement
    {
        public static readonly DependencyProperty FieldNameProperty = Register(nameof(FieldName), typeof(string));
        public static readonly DependencyProperty HeaderProperty = Register(nameof(Header), typeof(object));
        public static readonly DependencyProperty WidthProperty = Register(nameof(Width), typeof(GridColumnWidth?));
        public static readonly DependencyProperty MinWidthProperty = Register(nameof(MinWidth), typeof(double), 20.0);
        public static readonly DependencyProperty AllowEditingProperty = Register(nameof(AllowEditing), typeof(DefaultBoolean), DefaultBoolean.Default);
        public static readonly DependencyProperty AllowSortingProperty = Register(nameof(AllowSorting), typeof(DefaultBoolean), DefaultBoolean.Default);
        public static readonly DependencyProperty AllowResizingProperty = Register(nameof(AllowResizing), typeof(DefaultBoolean), DefaultBoolean.Default);
        public static readonly DependencyProperty FixedProperty = Register(nameof(Fixed), typeof(FixedStyle), FixedStyle.None);
        public static readonly DependencyProperty VisibleProperty = Register(nameof(Visible), typeof(bool), true);
        public static readonly DependencyProperty GroupIndexProperty = Register(nameof(GroupIndex), typeof(int), -1);
        public static readonly DependencyProperty EditSettingsProperty = Register(nameof(EditSettings), typeof(BaseEditSettings));
        public static readonly DependencyProperty CellStyleProperty = Register(nameof(CellStyle), typeof(Style));
        public static readonly DependencyProperty CellTemplateProperty = Register(nameof(CellTemplate), typeof(DataTemplate));

        public string FieldName { get => (string)GetValue(FieldNameProperty); set => SetValue(FieldNameProperty, value); }
        public object Header { get => GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }
        public GridColumnWidth? Width { get => (GridColumnWidth?)GetValue(WidthProperty); set => SetValue(WidthProperty, value); }
        public double MinWidth { get => (double)GetValue(MinWidthProperty); set => SetValue(MinWidthProperty, value); }
        public DefaultBoolean AllowEditing { get => (DefaultBoolean)GetValue(AllowEditingProperty); set => SetValue(AllowEditingProperty, value); }
        public DefaultBoolean AllowSorting { get => (DefaultBoolean)GetValue(AllowSortingProperty); set => SetValue(AllowSortingProperty, value); }
        public DefaultBoolean AllowResizing { get => (DefaultBoolean)GetValue(AllowResizingProperty); set => SetValue(AllowResizingProperty, value); }
        public FixedStyle Fixed { get => (FixedStyle)GetValue(FixedProperty); set => SetValue(FixedProperty, value); }
        public bool Visible { get => (bool)GetValue(VisibleProperty); set => SetValue(VisibleProperty, value); }
        /// <summary>Groups the rows by this field; 0 is the outer level.</summary>
        public int GroupIndex { get => (int)GetValue(GroupIndexProperty); set => SetValue(GroupIndexProperty, value); }
        public BaseEditSettings EditSettings { get => (BaseEditSettings)GetValue(EditSettingsProperty); set => SetValue(EditSettingsProperty, value); }
        public Style CellStyle { get => (Style)GetValue(CellStyleProperty); set => SetValue(CellStyleProperty, value); }
        /// <summary>The cell's content; its DataContext is the row.</summary>
        public DataTemplate CellTemplate { get => (DataTemplate)GetValue(CellTemplateProperty); set => SetValue(CellTemplateProperty, value); }

        internal GridControl Owner;

        private static DependencyProperty Register(string name, Type type, object defaultValue = null)
            => DependencyProperty.Register(name, type, typeof(GridColumn), new PropertyMetadata(defaultValue, OnChanged));

        private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var column = (GridColumn)d;
            if (e.Property == EditSettingsProperty)
            {
                if (e.OldValue is BaseEditSettings old)
                {
                    old.Changed -= column.OnSettingsChanged;
                    column.RemoveLogicalChild(old);
                }
                if (e.NewValue is BaseEditSettings settings)
                {
                    settings.Changed += column.OnSettingsChanged;
                    column.AddLogicalChild(settings);
                }
            }
            column.Owner?.InvalidateColumns(e.Property == GroupIndexProperty);
        }

        private void OnSettingsChanged(object sender, EventArgs e) => Owner?.InvalidateColumns(false);

        protected override IEnumerator LogicalChildren
            => EditSettings == null ? Enumerable.Empty<object>().GetEnumerator() : new object[] { EditSettings }.GetEnumerator();
    }

    public class GridColumnCollection : ObservableCollection<GridColumn>
    {
        public GridColumn this[string fieldName] => this.FirstOrDefault(c => c.FieldName == fieldName);
    }

    /// <summary>
    /// The only thing this carries is RowHandle. The DevExpress hit info also reports the column
    /// and the kind of element that was hit.
    /// </summary>
    public class TableViewHitInfo
    {
        internal TableViewHitInfo(int rowHandle) => RowHandle = rowHandle;
        public int RowHandle { get; }
    }

    /// <summary>
    /// Unlike the DevExpress arguments, this carries no editor, column or row handle. A ShownEditor
    /// handler reads the editor from TableView.ActiveEditor, which is set just before the event is
    /// raised.
    /// </summary>
    public class EditorEventArgs : RoutedEventArgs
    {
    }

    public delegate void EditorEventHandler(object sender, EditorEventArgs e);

    public class FocusedRowHandleChangedEventArgs : RoutedEventArgs
    {
    }

    public delegate void FocusedRowHandleChangedEventHandler(object sender, FocusedRowHandleChangedEventArgs e);

    /// <summary>
    /// This carries only NewItem. The DevExpress arguments also carry OldItem.
    /// </summary>
    public class CurrentItemChangedEventArgs : RoutedEventArgs
    {
        internal CurrentItemChangedEventArgs(object newItem) => NewItem = newItem;

        public object NewItem { get; }
    }

    public delegate void CurrentItemChangedEventHandler(object sender, CurrentItemChangedEventArgs e);

    public class CustomGroupDisplayTextEventArgs : RoutedEventArgs
    {
        internal CustomGroupDisplayTextEventArgs(GridColumn column, object value)
        {
            Column = column;
            Value = value;
            DisplayText = Convert.ToString(value, CultureInfo.CurrentCulture);
        }

        public GridColumn Column { get; }
        public object Value { get; }
        public string DisplayText { get; set; }
    }

    public delegate void CustomGroupDisplayTextEventHandler(object sender, CustomGroupDisplayTextEventArgs e);

    public class AutoGeneratingColumnEventArgs : RoutedEventArgs
    {
        internal AutoGeneratingColumnEventArgs(GridColumn column) => Column = column;
        public GridColumn Column { get; }
        public bool Cancel { get; set; }
    }

    public delegate void AutoGeneratingColumnEventHandler(object sender, AutoGeneratingColumnEventArgs e);

    /// <summary>The grid's view settings, focus and editor state.</summary>
    public class TableView : FrameworkContentElement
    {
        public static readonly DependencyProperty AllowEditingProperty =
            DependencyProperty.Register(nameof(AllowEditing), typeof(bool), typeof(TableView),
                new PropertyMetadata(true, (d, e) => ((TableView)d).Grid?.InvalidateColumns(false)));

        public bool AllowEditing { get => (bool)GetValue(AllowEditingProperty); set => SetValue(AllowEditingProperty, value); }
        public bool AutoWidth { get; set; }
        /// <summary>
        /// The stub only stores this and draws no group panel, so rows can be grouped only through
        /// GridColumn.GroupIndex. In DevExpress the panel lets users drag column headers into it to
        /// group.
        /// </summary>
        public bool ShowGroupPanel { get; set; } = true;
        public GridViewNavigationStyle NavigationStyle { get; set; } = GridViewNavigationStyle.Cell;

        public event EditorEventHandler ShownEditor;
        public event FocusedRowHandleChangedEventHandler FocusedRowHandleChanged;

        internal GridControl Grid;
        private int _focusedRowHandle = GridControl.InvalidRowHandle;

        public BaseEdit ActiveEditor { get; private set; }

        /// <summary>
        /// Setting a group row handle stores it and raises FocusedRowHandleChanged, but the
        /// DataGrid selection stays on the previous data row, because FocusRow finds no row for a
        /// negative handle. DevExpress moves the focus onto the group row itself.
        /// </summary>
        public int FocusedRowHandle
        {
            get => _focusedRowHandle;
            set
            {
                Grid?.FocusRow(value);
                SetFocusedRowHandle(value);
            }
        }

        internal void SetFocusedRowHandle(int handle)
        {
            if (_focusedRowHandle == handle) return;
            _focusedRowHandle = handle;
            FocusedRowHandleChanged?.Invoke(this, new FocusedRowHandleChangedEventArgs());
        }

        internal void OnEditorShown(BaseEdit editor)
        {
            ActiveEditor = editor;
            ShownEditor?.Invoke(this, new EditorEventArgs());
        }

        internal void OnEditorHidden() => ActiveEditor = null;

        public void ScrollIntoView(int rowHandle)
        {
            // A group row handle scrolls nothing here, since GetRow gives null for negative
            // handles. DevExpress scrolls group rows into view as well.
            object row = Grid?.GetRow(rowHandle);
            if (row != null) Grid.DataGrid.ScrollIntoView(row);
        }

        public void HideEditor()
        {
            Grid?.DataGrid.CommitEdit(DataGridEditingUnit.Row, true);
            ActiveEditor = null;
        }

        public TableViewHitInfo CalcHitInfo(DependencyObject source)
        {
            // A data row sits inside its group item, so the row is looked for first.
            if (GridControl.FindParent<DataGridRow>(source) is DataGridRow row) return new TableViewHitInfo(Grid.GetRowHandle(row.Item));
            if (GridControl.FindParent<GroupItem>(source)?.DataContext is CollectionViewGroup g) return new TableViewHitInfo(Grid.GetGroupRowHandle(g));
            return new TableViewHitInfo(GridControl.InvalidRowHandle);
        }
    }

    [ContentProperty(nameof(Columns))]
    public class GridControl : ContentControl
    {
        internal const int InvalidRowHandle = int.MinValue;

        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register(nameof(ItemsSource), typeof(object), typeof(GridControl),
                new PropertyMetadata(null, (d, e) => ((GridControl)d).OnItemsSourceChanged()));
        public static readonly DependencyProperty CurrentItemProperty =
            DependencyProperty.Register(nameof(CurrentItem), typeof(object), typeof(GridControl),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((GridControl)d).OnCurrentItemChanged(e)));

        public static readonly RoutedEvent AutoGeneratedColumnsEvent =
            EventManager.RegisterRoutedEvent(nameof(AutoGeneratedColumns), RoutingStrategy.Direct, typeof(RoutedEventHandler), typeof(GridControl));
        public static readonly RoutedEvent EndGroupingEvent =
            EventManager.RegisterRoutedEvent(nameof(EndGrouping), RoutingStrategy.Direct, typeof(RoutedEventHandler), typeof(GridControl));

        private readonly DataGrid _grid = new DataGrid
        {
            AutoGenerateColumns = false,
            CanUserAddRows = false,
            CanUserDeleteRows = false,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            SelectionUnit = DataGridSelectionUnit.FullRow,
        };
        private TableView _view;
        private ICollectionView _collectionView;
        private IList _source;
        private IDisposable _deferred;
        private bool _columnsPending, _groupingPending, _syncingCurrent;
        private readonly Dictionary<string, bool> _expanded = new Dictionary<string, bool>();
        private readonly Dictionary<string, WeakReference<Expander>> _expanders = new Dictionary<string, WeakReference<Expander>>();

        public GridControl()
        {
            Columns.CollectionChanged += (s, e) =>
            {
                if (e.OldItems != null)
                    foreach (GridColumn c in e.OldItems) { c.Owner = null; RemoveLogicalChild(c); }
                if (e.NewItems != null)
                    foreach (GridColumn c in e.NewItems) { c.Owner = this; AddLogicalChild(c); }
                InvalidateColumns(true);
            };
            View = new TableView();
            _grid.GroupStyle.Add(BuildGroupStyle());
            _grid.SelectionChanged += OnGridSelectionChanged;
            _grid.PreparingCellForEdit += (s, e) =>
            {
                var editor = FindChild<BaseEdit>(e.EditingElement);
                if (editor is TextEdit text) { text.Box.Focus(); text.Box.SelectAll(); }
                else (editor?.Content as UIElement)?.Focus();
                _view?.OnEditorShown(editor);
            };
            _grid.CellEditEnding += (s, e) => _view?.OnEditorHidden();
            Content = _grid;
        }

        internal DataGrid DataGrid => _grid;

        public GridColumnCollection Columns { get; } = new GridColumnCollection();

        public TableView View
        {
            get => _view;
            set
            {
                if (_view != null) { _view.Grid = null; RemoveLogicalChild(_view); }
                _view = value;
                if (_view != null) { _view.Grid = this; AddLogicalChild(_view); }
                InvalidateColumns(false);
            }
        }

        public object ItemsSource { get => GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
        public object CurrentItem { get => GetValue(CurrentItemProperty); set => SetValue(CurrentItemProperty, value); }

        public GridColumn CurrentColumn => _grid.CurrentColumn == null ? null : _grid.CurrentColumn.GetValue(ColumnOwnerProperty) as GridColumn;

        public AutoGenerateColumnsMode AutoGenerateColumns { get; set; } = AutoGenerateColumnsMode.None;
        /// <summary>
        /// The stub only stores this and no code reads it. Generated columns get no editors chosen
        /// from data annotations the way DevExpress smart generation does; they fall back to check
        /// box, combo or text like any other column.
        /// </summary>
        public bool EnableSmartColumnsGeneration { get; set; }

        private MultiSelectMode _selectionMode = MultiSelectMode.None;
        public MultiSelectMode SelectionMode
        {
            get => _selectionMode;
            set
            {
                _selectionMode = value;
                _grid.SelectionMode = value == MultiSelectMode.None ? DataGridSelectionMode.Single : DataGridSelectionMode.Extended;
            }
        }

        public event RoutedEventHandler AutoGeneratedColumns
        {
            add => AddHandler(AutoGeneratedColumnsEvent, value);
            remove => RemoveHandler(AutoGeneratedColumnsEvent, value);
        }

        public event RoutedEventHandler EndGrouping
        {
            add => AddHandler(EndGroupingEvent, value);
            remove => RemoveHandler(EndGroupingEvent, value);
        }

        public event AutoGeneratingColumnEventHandler AutoGeneratingColumn;
        public event CustomGroupDisplayTextEventHandler CustomGroupDisplayText;
        public event CurrentItemChangedEventHandler CurrentItemChanged;

        protected override IEnumerator LogicalChildren
            => new object[] { _grid }.Concat(Columns).Concat(_view == null ? Enumerable.Empty<object>() : new object[] { _view }).GetEnumerator();

        #region rows

        public int VisibleRowCount => VisibleRowHandles().Count();

        public object GetRow(int rowHandle) => rowHandle >= 0 && _source != null && rowHandle < _source.Count ? _source[rowHandle] : null;

        public int[] GetSelectedRowHandles() => _grid.SelectedItems.Cast<object>().Select(GetRowHandle).Where(h => h >= 0).ToArray();

        public int GetRowHandleByVisibleIndex(int visibleIndex)
            => VisibleRowHandles().Skip(visibleIndex).DefaultIfEmpty(InvalidRowHandle).First();

        public int GetRowVisibleIndexByHandle(int rowHandle) => VisibleRowHandles().ToList().IndexOf(rowHandle);

        public bool IsGroupRowHandle(int rowHandle) => rowHandle < 0 && rowHandle != InvalidRowHandle;

        public int GetRowLevelByRowHandle(int rowHandle)
        {
            if (!IsGroupRowHandle(rowHandle)) return GroupColumns().Count;
            return FindGroup(rowHandle)?.Level ?? -1;
        }

        public int GetParentRowHandle(int rowHandle)
        {
            if (IsGroupRowHandle(rowHandle)) return FindGroup(rowHandle)?.Parent?.Handle ?? InvalidRowHandle;
            object row = GetRow(rowHandle);
            return AllGroups().Where(g => g.Group.Items.Contains(row)).Select(g => g.Handle).DefaultIfEmpty(InvalidRowHandle).First();
        }

        public object GetGroupRowValue(int rowHandle) => FindGroup(rowHandle)?.Group.Name;

        public bool IsGroupRowExpanded(int rowHandle)
        {
            var g = FindGroup(rowHandle);
            return g != null && IsExpanded(g.Key);
        }

        public void ExpandGroupRow(int rowHandle) => SetExpanded(FindGroup(rowHandle), true);

        public void CollapseGroupRow(int rowHandle) => SetExpanded(FindGroup(rowHandle), false);

        public void ExpandAllGroups()
        {
            foreach (var g in AllGroups()) SetExpanded(g, true);
        }

        public void RefreshData() => _collectionView?.Refresh();

        public void BeginDataUpdate()
        {
            // Calls do not nest here. A second BeginDataUpdate is ignored, and the first
            // EndDataUpdate refreshes the view at once. DevExpress counts nested Begin/End pairs
            // and refreshes only when the outermost pair ends.
            if (_deferred == null && _collectionView != null) _deferred = _collectionView.DeferRefresh();
        }

        public void EndDataUpdate()
        {
            var deferred = _deferred;
            _deferred = null;
            deferred?.Dispose();
        }

        internal int GetRowHandle(object row) => _source == null || row == null ? InvalidRowHandle : _source.IndexOf(row) is int i && i >= 0 ? i : InvalidRowHandle;

        internal int GetGroupRowHandle(CollectionViewGroup group) => NodeOf(group)?.Handle ?? InvalidRowHandle;

        private GroupNode NodeOf(CollectionViewGroup group) => AllGroups().FirstOrDefault(g => g.Group == group);

        internal void FocusRow(int rowHandle)
        {
            object row = GetRow(rowHandle);
            if (row == null) return;
            _grid.SelectedItem = row;
            _grid.ScrollIntoView(row);
        }

        private sealed class GroupNode
        {
            public CollectionViewGroup Group;
            public GroupNode Parent;
            public int Handle, Level;
            public string Key;
        }

        /// <summary>Group rows in display order, numbered -1, -2, ...</summary>
        private List<GroupNode> AllGroups()
        {
            var list = new List<GroupNode>();
            if (_collectionView?.Groups == null) return list;
            void Walk(IEnumerable groups, GroupNode parent, int level)
            {
                foreach (CollectionViewGroup g in groups.OfType<CollectionViewGroup>())
                {
                    var node = new GroupNode { Group = g, Parent = parent, Level = level, Handle = -(list.Count + 1), Key = KeyOf(parent?.Key, g) };
                    list.Add(node);
                    if (!g.IsBottomLevel) Walk(g.Items, node, level + 1);
                }
            }
            Walk(_collectionView.Groups, null, 0);
            return list;
        }

        /// <summary>Handles of the rows on screen, in order: group rows, and the rows of expanded groups.</summary>
        private IEnumerable<int> VisibleRowHandles()
        {
            if (_collectionView == null) return Enumerable.Empty<int>();
            if (_collectionView.Groups == null) return _collectionView.Cast<object>().Select(GetRowHandle);
            var groups = AllGroups();
            IEnumerable<int> Walk(IEnumerable items)
            {
                foreach (var item in items)
                {
                    if (item is CollectionViewGroup g)
                    {
                        var node = groups.First(n => n.Group == g);
                        yield return node.Handle;
                        if (IsExpanded(node.Key))
                            foreach (var h in Walk(g.Items)) yield return h;
                    }
                    else yield return GetRowHandle(item);
                }
            }
            return Walk(_collectionView.Groups);
        }

        private GroupNode FindGroup(int rowHandle) => IsGroupRowHandle(rowHandle) ? AllGroups().FirstOrDefault(g => g.Handle == rowHandle) : null;

        private static string KeyOf(string parentKey, CollectionViewGroup g) => (parentKey == null ? "" : parentKey + "\u001f") + Convert.ToString(g.Name, CultureInfo.InvariantCulture);

        private bool IsExpanded(string key) => _expanded.TryGetValue(key, out bool v) && v;

        private void SetExpanded(GroupNode node, bool expanded)
        {
            if (node == null) return;
            _expanded[node.Key] = expanded;
            if (_expanders.TryGetValue(node.Key, out var weak) && weak.TryGetTarget(out var expander))
                expander.IsExpanded = expanded;
        }

        #endregion

        #region source, columns, grouping

        private void OnItemsSourceChanged()
        {
            object source = ItemsSource;
            _source = source as IList ?? (source as IListSource)?.GetList() ?? (source as IEnumerable)?.Cast<object>().ToList();
            _collectionView = source is IBindingList bl ? new BindingListCollectionView(bl)
                : _source != null ? new ListCollectionView(_source) : null;
            _grid.ItemsSource = _collectionView;
            _expanded.Clear();
            if (AutoGenerateColumns != AutoGenerateColumnsMode.None) GenerateColumns();
            InvalidateColumns(true);
        }

        private void GenerateColumns()
        {
            if (AutoGenerateColumns == AutoGenerateColumnsMode.RemoveOld) Columns.Clear();
            foreach (PropertyDescriptor p in ItemProperties())
            {
                if (Columns[p.Name] != null) continue;
                var column = new GridColumn { FieldName = p.Name, Header = p.Name };
                var args = new AutoGeneratingColumnEventArgs(column);
                AutoGeneratingColumn?.Invoke(this, args);
                if (!args.Cancel) Columns.Add(column);
            }
            RaiseEvent(new RoutedEventArgs(AutoGeneratedColumnsEvent, this));
        }

        private PropertyDescriptorCollection ItemProperties()
        {
            if (ItemsSource is ITypedList typed) return typed.GetItemProperties(null);
            if (_source is ITypedList typedSource) return typedSource.GetItemProperties(null);
            var elementType = _source?.GetType().GetInterfaces()
                .Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IList<>))
                .Select(i => i.GetGenericArguments()[0]).FirstOrDefault();
            if (elementType != null && elementType != typeof(object)) return TypeDescriptor.GetProperties(elementType);
            object first = _source?.Cast<object>().FirstOrDefault();
            return first == null ? PropertyDescriptorCollection.Empty : TypeDescriptor.GetProperties(first);
        }

        internal void InvalidateColumns(bool grouping)
        {
            _groupingPending |= grouping;
            if (_columnsPending) return;
            _columnsPending = true;
            Dispatcher.BeginInvoke(new Action(RebuildColumns), System.Windows.Threading.DispatcherPriority.DataBind);
        }

        private static readonly DependencyProperty ColumnOwnerProperty =
            DependencyProperty.RegisterAttached("ColumnOwner", typeof(GridColumn), typeof(GridControl));

        private void RebuildColumns()
        {
            _columnsPending = false;
            var properties = ItemProperties();
            var grouped = GroupColumns();
            _grid.IsReadOnly = _view != null && !_view.AllowEditing;
            _grid.Columns.Clear();
            int frozen = 0;
            foreach (var column in Columns.Where(c => !grouped.Contains(c)))
            {
                _grid.Columns.Add(BuildColumn(column, properties[column.FieldName ?? ""]));
                // Only Left exists, and a Left column freezes only while every column before it is
                // frozen too, because the DataGrid freezes a leading run of columns. For example,
                // with Fixed set as Left, None, Left, only the first column is frozen. DevExpress
                // moves fixed columns to the edge whatever their order.
                if (column.Fixed == FixedStyle.Left && frozen == _grid.Columns.Count - 1) frozen++;
            }
            _grid.FrozenColumnCount = frozen;

            if (_groupingPending && _collectionView != null)
            {
                _groupingPending = false;
                var wanted = grouped.Select(c => c.FieldName).ToList();
                if (!wanted.SequenceEqual(_collectionView.GroupDescriptions.OfType<PropertyGroupDescription>().Select(g => g.PropertyName)))
                {
                    _collectionView.GroupDescriptions.Clear();
                    foreach (var field in wanted) _collectionView.GroupDescriptions.Add(new PropertyGroupDescription(field));
                }
                RaiseEvent(new RoutedEventArgs(EndGroupingEvent, this));
            }
        }

        private List<GridColumn> GroupColumns() => Columns.Where(c => c.GroupIndex >= 0).OrderBy(c => c.GroupIndex).ToList();

        private DataGridColumn BuildColumn(GridColumn column, PropertyDescriptor property)
        {
            bool readOnly = column.AllowEditing == DefaultBoolean.False || (property?.IsReadOnly ?? false);
            Binding Field(BindingMode mode)
            {
                var b = property != null ? new Binding { Path = new PropertyPath("(0)", property) } : new Binding(column.FieldName ?? "");
                b.Mode = mode;
                if (mode == BindingMode.TwoWay) b.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
                return b;
            }

            var result = new DataGridTemplateColumn
            {
                Header = column.Header ?? column.FieldName,
                IsReadOnly = readOnly,
                MinWidth = column.MinWidth,
                CanUserSort = column.AllowSorting != DefaultBoolean.False,
                CanUserResize = column.AllowResizing != DefaultBoolean.False,
                Visibility = column.Visible ? Visibility.Visible : Visibility.Collapsed,
                SortMemberPath = column.FieldName,
            };
            result.SetValue(ColumnOwnerProperty, column);
            if (column.Width.HasValue) result.Width = column.Width.Value.ToDataGridLength();
            else if (_view?.AutoWidth == true) result.Width = new DataGridLength(1, DataGridLengthUnitType.Star);
            if (column.ToolTip != null)
            {
                var headerStyle = new Style(typeof(DataGridColumnHeader));
                headerStyle.Setters.Add(new Setter(ToolTipProperty, column.ToolTip));
                result.HeaderStyle = headerStyle;
            }
            if (column.CellStyle != null) result.CellStyle = ToCellStyle(column.CellStyle);

            var settings = column.EditSettings;
            var alignment = ToAlignment(settings?.HorizontalContentAlignment ?? EditSettingsHorizontalAlignment.Default);
            if (column.CellTemplate != null)
            {
                // In DevExpress a cell template's DataContext is the cell's data object, with
                // Value and RowData. Here the template is used as is over the row itself. No
                // editing template is built for such a column, so its cells never show an editor.
                result.CellTemplate = column.CellTemplate;
                return result;
            }
            if ((property?.PropertyType == typeof(bool) || property?.PropertyType == typeof(bool?)) && settings == null)
            {
                var check = new FrameworkElementFactory(typeof(CheckBox));
                check.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
                check.SetValue(IsEnabledProperty, !readOnly);
                check.SetBinding(ToggleButton.IsCheckedProperty, Field(readOnly ? BindingMode.OneWay : BindingMode.TwoWay));
                result.CellTemplate = new DataTemplate { VisualTree = check };
                return result;
            }

            string format = settings?.DisplayFormat;
            if (string.IsNullOrEmpty(format) && settings is TextEditSettings t && t.MaskUseAsDisplayFormat) format = t.Mask;
            var text = new FrameworkElementFactory(typeof(TextBlock));
            var display = Field(BindingMode.OneWay);
            if (!string.IsNullOrEmpty(format)) display.StringFormat = format.Contains("{") ? format : "{0:" + format + "}";
            text.SetBinding(TextBlock.TextProperty, display);
            text.SetValue(MarginProperty, new Thickness(2, 0, 2, 0));
            if (alignment.HasValue) text.SetValue(HorizontalAlignmentProperty, alignment.Value);
            result.CellTemplate = new DataTemplate { VisualTree = text };
            if (readOnly) return result;

            FrameworkElementFactory editor;
            if (settings is ComboBoxEditSettings combo)
            {
                editor = new FrameworkElementFactory(typeof(ComboBoxEdit));
                editor.SetBinding(ComboBoxEdit.ItemsSourceProperty, new Binding(nameof(combo.ItemsSource)) { Source = combo });
                editor.SetValue(ComboBoxEdit.IsTextEditableProperty, combo.IsTextEditable);
                if (combo.ItemTemplate != null) editor.SetValue(ItemTemplateProperty, combo.ItemTemplate);
            }
            else
            {
                editor = new FrameworkElementFactory(typeof(TextEdit));
                if (alignment.HasValue) editor.SetValue(HorizontalContentAlignmentProperty, alignment.Value);
            }
            editor.SetBinding(BaseEdit.EditValueProperty, Field(BindingMode.TwoWay));
            result.CellEditingTemplate = new DataTemplate { VisualTree = editor };
            return result;
        }

        /// <summary>The item template a combo-box cell hands to its ComboBox.</summary>
        internal static readonly DependencyProperty ItemTemplateProperty =
            DependencyProperty.RegisterAttached("ItemTemplate", typeof(DataTemplate), typeof(GridControl),
                new PropertyMetadata(null, (d, e) =>
                {
                    if (d is ComboBoxEdit edit && edit.Content is ComboBox box) box.ItemTemplate = (DataTemplate)e.NewValue;
                }));

        private static HorizontalAlignment? ToAlignment(EditSettingsHorizontalAlignment a) => a switch
        {
            EditSettingsHorizontalAlignment.Right => HorizontalAlignment.Right,
            EditSettingsHorizontalAlignment.Center => HorizontalAlignment.Center,
            _ => null,
        };

        /// <summary>A LightweightCellEditor style as a DataGridCell style whose bindings start at the row.</summary>
        private static Style ToCellStyle(Style style)
        {
            var cell = new Style(typeof(DataGridCell));
            foreach (var setter in style.Setters) cell.Setters.Add(setter);
            foreach (var trigger in style.Triggers)
            {
                if (trigger is DataTrigger dt && dt.Binding is Binding b && b.Path?.Path?.StartsWith("RowData.Row") == true)
                {
                    string path = b.Path.Path.Substring("RowData.Row".Length).TrimStart('.');
                    var copy = new DataTrigger { Binding = new Binding(path), Value = dt.Value };
                    foreach (var s in dt.Setters) copy.Setters.Add(s);
                    cell.Triggers.Add(copy);
                }
                else cell.Triggers.Add(trigger);
            }
            return cell;
        }

        private GroupStyle BuildGroupStyle()
        {
            var expander = new FrameworkElementFactory(typeof(Expander));
            var header = new FrameworkElementFactory(typeof(TextBlock));
            header.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
            header.SetBinding(TextBlock.TextProperty, new Binding { Converter = new GroupTextConverter(this) });
            expander.SetValue(HeaderedContentControl.HeaderProperty, header);
            expander.AddHandler(LoadedEvent, new RoutedEventHandler(OnExpanderLoaded));
            expander.AddHandler(Expander.ExpandedEvent, new RoutedEventHandler((s, e) => OnExpanderToggled(s, e, true)));
            expander.AddHandler(Expander.CollapsedEvent, new RoutedEventHandler((s, e) => OnExpanderToggled(s, e, false)));
            expander.AddHandler(PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler((s, e) =>
            {
                if (((Expander)s).DataContext is CollectionViewGroup g && ReferenceEquals(FindParent<Expander>(e.OriginalSource as DependencyObject), s)
                    && FindParent<DataGridRow>(e.OriginalSource as DependencyObject) == null)
                    _view?.SetFocusedRowHandle(GetGroupRowHandle(g));
            }));
            expander.AppendChild(new FrameworkElementFactory(typeof(ItemsPresenter)));
            var container = new Style(typeof(GroupItem));
            container.Setters.Add(new Setter(TemplateProperty, new ControlTemplate(typeof(GroupItem)) { VisualTree = expander }));
            return new GroupStyle { ContainerStyle = container };
        }

        private string GroupKeyOf(CollectionViewGroup group) => NodeOf(group)?.Key;

        private void OnExpanderLoaded(object sender, RoutedEventArgs e)
        {
            var expander = (Expander)sender;
            if (!(expander.DataContext is CollectionViewGroup group)) return;
            string key = GroupKeyOf(group);
            if (key == null) return;
            _expanders[key] = new WeakReference<Expander>(expander);
            expander.IsExpanded = IsExpanded(key);
        }

        private void OnExpanderToggled(object sender, RoutedEventArgs e, bool expanded)
        {
            if (e.OriginalSource != sender || !(((Expander)sender).DataContext is CollectionViewGroup group)) return;
            string key = GroupKeyOf(group);
            if (key != null) _expanded[key] = expanded;
        }

        private sealed class GroupTextConverter : IValueConverter
        {
            private readonly GridControl _owner;
            public GroupTextConverter(GridControl owner) => _owner = owner;

            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                if (!(value is CollectionViewGroup group)) return "";
                var node = _owner.NodeOf(group);
                var columns = _owner.GroupColumns();
                var column = node != null && node.Level < columns.Count ? columns[node.Level] : null;
                var args = new CustomGroupDisplayTextEventArgs(column, group.Name);
                _owner.CustomGroupDisplayText?.Invoke(_owner, args);
                return $"{column?.Header ?? column?.FieldName}: {args.DisplayText} ({group.ItemCount})";
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
        }

        #endregion

        #region current item

        private void OnGridSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.OriginalSource != _grid) return;
            _syncingCurrent = true;
            try { CurrentItem = _grid.SelectedItem; }
            finally { _syncingCurrent = false; }
            _view?.SetFocusedRowHandle(GetRowHandle(_grid.SelectedItem));
        }

        private void OnCurrentItemChanged(DependencyPropertyChangedEventArgs e)
        {
            if (!_syncingCurrent && !Equals(_grid.SelectedItem, e.NewValue)) _grid.SelectedItem = e.NewValue;
            CurrentItemChanged?.Invoke(this, new CurrentItemChangedEventArgs(e.NewValue));
        }

        #endregion

        private static T FindChild<T>(DependencyObject root) where T : DependencyObject
        {
            if (root == null) return null;
            if (root is T t) return t;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            {
                var found = FindChild<T>(VisualTreeHelper.GetChild(root, i));
                if (found != null) return found;
            }
            return (root as ContentPresenter)?.Content is DependencyObject content ? FindChild<T>(content) : null;
        }

        internal static T FindParent<T>(DependencyObject d) where T : DependencyObject
        {
            for (; d != null; d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
                if (d is T t) return t;
            return null;
        }
    }

    /// <summary>Stands for the grid's cell element in cell styles; the grid applies such styles to its DataGridCells.</summary>
    public class LightweightCellEditor : Control
    {
    }
}
