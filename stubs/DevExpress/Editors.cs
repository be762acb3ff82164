// STAND-IN for DevExpress.Xpf.Editors (not served here): editors over a plain TextBox / ComboBox, and the
// column edit settings the grid stand-in reads when it builds its cells.
using System.Collections;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace DevExpress.Xpf.Editors
{
    /// <summary>
    /// There are only two mask kinds here. DevExpress has more, such as date-time and
    /// regular-expression masks. No editor in this stub applies a mask to what is typed.
    /// </summary>
    public enum MaskType
    {
        None,
        Numeric,
    }

    public abstract class BaseEdit : ContentControl
    {
        public static readonly DependencyProperty EditValueProperty =
            DependencyProperty.Register(nameof(EditValue), typeof(object), typeof(BaseEdit),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public static readonly DependencyProperty IsReadOnlyProperty =
            DependencyProperty.Register(nameof(IsReadOnly), typeof(bool), typeof(BaseEdit));

        public object EditValue { get => GetValue(EditValueProperty); set => SetValue(EditValueProperty, value); }
        public bool IsReadOnly { get => (bool)GetValue(IsReadOnlyProperty); set => SetValue(IsReadOnlyProperty, value); }

        /// <summary>
        /// ComboBoxEdit does not override this, so SelectAll on a combo editor does nothing here.
        /// In DevExpress it selects the editor's text.
        /// </summary>
        public virtual void SelectAll() { }

        protected void Bind(DependencyObject target, DependencyProperty property, DependencyProperty source, BindingMode mode = BindingMode.OneWay)
            => BindingOperations.SetBinding(target, property, new Binding(source.Name) { Source = this, Mode = mode });
    }

    public class TextEdit : BaseEdit
    {
        private readonly TextBox _box = new TextBox();

        public TextEdit()
        {
            Bind(_box, TextBox.TextProperty, EditValueProperty, BindingMode.TwoWay);
            Bind(_box, TextBox.IsReadOnlyProperty, IsReadOnlyProperty);
            Bind(_box, HorizontalContentAlignmentProperty, HorizontalContentAlignmentProperty);
            Content = _box;
        }

        internal TextBox Box => _box;

        public override void SelectAll() => _box.SelectAll();
    }

    public class ComboBoxEdit : BaseEdit
    {
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable), typeof(ComboBoxEdit));
        public static readonly DependencyProperty IsTextEditableProperty =
            DependencyProperty.Register(nameof(IsTextEditable), typeof(bool), typeof(ComboBoxEdit), new PropertyMetadata(true));
        public static readonly DependencyProperty DisplayMemberProperty =
            DependencyProperty.Register(nameof(DisplayMember), typeof(string), typeof(ComboBoxEdit));
        public static readonly DependencyProperty ValueMemberProperty =
            DependencyProperty.Register(nameof(ValueMember), typeof(string), typeof(ComboBoxEdit));

        private readonly ComboBox _combo = new ComboBox();

        public ComboBoxEdit()
        {
            Bind(_combo, ItemsControl.ItemsSourceProperty, ItemsSourceProperty);
            Bind(_combo, ItemsControl.DisplayMemberPathProperty, DisplayMemberProperty);
            // With no ValueMember the selected value is the item itself.
            Bind(_combo, ComboBox.SelectedValuePathProperty, ValueMemberProperty);
            // The value belongs to the editor: a pick sets it, a cleared or replaced list leaves it, and the
            // selection follows it again whenever it or the items change.
            _combo.SelectionChanged += (s, e) => { if (_combo.SelectedItem != null) EditValue = _combo.SelectedValue; };
            ((INotifyCollectionChanged)_combo.Items).CollectionChanged += (s, e) => SelectEditValue();
            Bind(_combo, ComboBox.IsEditableProperty, IsTextEditableProperty);
            Bind(_combo, ComboBox.IsReadOnlyProperty, IsReadOnlyProperty);
            Content = _combo;
        }

        public IEnumerable ItemsSource { get => (IEnumerable)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
        public bool IsTextEditable { get => (bool)GetValue(IsTextEditableProperty); set => SetValue(IsTextEditableProperty, value); }
        public string DisplayMember { get => (string)GetValue(DisplayMemberProperty); set => SetValue(DisplayMemberProperty, value); }
        public string ValueMember { get => (string)GetValue(ValueMemberProperty); set => SetValue(ValueMemberProperty, value); }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == EditValueProperty) SelectEditValue();
        }

        private void SelectEditValue()
        {
            if (_combo.SelectedItem != null && Equals(_combo.SelectedValue, EditValue)) return;
            // Cleared first, so the combo looks the value up in its current items even when it already holds it.
            _combo.SelectedValue = null;
            _combo.SelectedValue = EditValue;
        }
    }
}

namespace DevExpress.Xpf.Editors.Settings
{
    public enum EditSettingsHorizontalAlignment
    {
        Default,
        Right,
        Center,
    }

    /// <summary>Settings a grid column hands to its cells. Any change is reported so the column can rebuild its cells.</summary>
    public abstract class BaseEditSettings : FrameworkContentElement
    {
        public static readonly DependencyProperty DisplayFormatProperty = Register(nameof(DisplayFormat), typeof(string));
        public static readonly DependencyProperty HorizontalContentAlignmentProperty =
            Register(nameof(HorizontalContentAlignment), typeof(EditSettingsHorizontalAlignment), EditSettingsHorizontalAlignment.Default);

        public string DisplayFormat { get => (string)GetValue(DisplayFormatProperty); set => SetValue(DisplayFormatProperty, value); }
        public EditSettingsHorizontalAlignment HorizontalContentAlignment
        {
            get => (EditSettingsHorizontalAlignment)GetValue(HorizontalContentAlignmentProperty);
            set => SetValue(HorizontalContentAlignmentProperty, value);
        }

        internal event System.EventHandler Changed;

        protected static DependencyProperty Register(string name, System.Type type, object defaultValue = null, System.Type owner = null)
            => DependencyProperty.Register(name, type, owner ?? typeof(BaseEditSettings),
                new PropertyMetadata(defaultValue, (d, e) => ((BaseEditSettings)d).Changed?.Invoke(d, System.EventArgs.Empty)));
    }

    public class TextEditSettings : BaseEditSettings
    {
        /// <summary>
        /// The grid stub never restricts input by Mask or MaskType; cells edit in a plain TextEdit.
        /// Mask is read only when MaskUseAsDisplayFormat is true and DisplayFormat is empty, and
        /// then it serves as the display format. In DevExpress the mask also governs what can be
        /// typed.
        /// </summary>
        public static readonly DependencyProperty MaskProperty = Register(nameof(Mask), typeof(string), null, typeof(TextEditSettings));
        public static readonly DependencyProperty MaskTypeProperty = Register(nameof(MaskType), typeof(MaskType), MaskType.None, typeof(TextEditSettings));
        public static readonly DependencyProperty MaskUseAsDisplayFormatProperty = Register(nameof(MaskUseAsDisplayFormat), typeof(bool), false, typeof(TextEditSettings));

        public string Mask { get => (string)GetValue(MaskProperty); set => SetValue(MaskProperty, value); }
        public MaskType MaskType { get => (MaskType)GetValue(MaskTypeProperty); set => SetValue(MaskTypeProperty, value); }
        public bool MaskUseAsDisplayFormat { get => (bool)GetValue(MaskUseAsDisplayFormatProperty); set => SetValue(MaskUseAsDisplayFormatProperty, value); }
    }

    public class ComboBoxEditSettings : BaseEditSettings
    {
        public static readonly DependencyProperty ItemsSourceProperty = Register(nameof(ItemsSource), typeof(IEnumerable), null, typeof(ComboBoxEditSettings));
        public static readonly DependencyProperty ItemTemplateProperty = Register(nameof(ItemTemplate), typeof(DataTemplate), null, typeof(ComboBoxEditSettings));
        public static readonly DependencyProperty IsTextEditableProperty = Register(nameof(IsTextEditable), typeof(bool), true, typeof(ComboBoxEditSettings));

        public IEnumerable ItemsSource { get => (IEnumerable)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
        public DataTemplate ItemTemplate { get => (DataTemplate)GetValue(ItemTemplateProperty); set => SetValue(ItemTemplateProperty, value); }
        public bool IsTextEditable { get => (bool)GetValue(IsTextEditableProperty); set => SetValue(IsTextEditableProperty, value); }
        /// <summary>
        /// The stub only stores these three and no code reads them. In DevExpress they control
        /// auto-completion, opening the popup on typing, and filtering the list as text is entered.
        /// </summary>
        public bool AutoComplete { get; set; }
        public bool ImmediatePopup { get; set; }
        public bool IncrementalFiltering { get; set; }
    }
}
