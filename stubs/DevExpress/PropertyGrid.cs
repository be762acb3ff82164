// STAND-IN for DevExpress.Xpf.PropertyGrid (not served here). PropertyGridControl shows the browsable properties of
// its SelectedObject as rows under one expander per [Category], each labelled by its [DisplayName] with its
// [Description] as tooltip: a check box edits a bool, a combo box an enum, a text box anything else, bound two-way.
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace DevExpress.Xpf.PropertyGrid
{
    using Grid = System.Windows.Controls.Grid;

    public class PropertyGridControl : ContentControl
    {
        public static readonly DependencyProperty SelectedObjectProperty =
            DependencyProperty.Register(nameof(SelectedObject), typeof(object), typeof(PropertyGridControl),
                new PropertyMetadata(null, (d, e) => ((PropertyGridControl)d).BuildRows()));

        public object SelectedObject { get => GetValue(SelectedObjectProperty); set => SetValue(SelectedObjectProperty, value); }

        private void BuildRows()
        {
            var categories = new StackPanel();
            var properties = SelectedObject == null
                ? Enumerable.Empty<PropertyDescriptor>()
                : TypeDescriptor.GetProperties(SelectedObject).Cast<PropertyDescriptor>().Where(p => p.IsBrowsable);
            foreach (var category in properties.GroupBy(p => p.Category))
            {
                var rows = new Grid();
                rows.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                rows.ColumnDefinitions.Add(new ColumnDefinition());
                foreach (var property in category)
                {
                    rows.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    var label = new TextBlock { Text = property.DisplayName, ToolTip = property.Description, Margin = new Thickness(4, 2, 8, 2), VerticalAlignment = VerticalAlignment.Center };
                    var editor = Editor(property);
                    Grid.SetRow(label, rows.RowDefinitions.Count - 1);
                    Grid.SetRow(editor, rows.RowDefinitions.Count - 1);
                    Grid.SetColumn(editor, 1);
                    rows.Children.Add(label);
                    rows.Children.Add(editor);
                }
                categories.Children.Add(new Expander { Header = category.Key, IsExpanded = true, Content = rows });
            }
            Content = new ScrollViewer { Content = categories, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        }

        private Control Editor(PropertyDescriptor property)
        {
            Control editor;
            DependencyProperty valueProperty;
            if (property.PropertyType == typeof(bool))
            {
                editor = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
                valueProperty = ToggleButton.IsCheckedProperty;
            }
            else if (property.PropertyType.IsEnum)
            {
                editor = new ComboBox { ItemsSource = Enum.GetValues(property.PropertyType) };
                valueProperty = Selector.SelectedItemProperty;
            }
            else
            {
                editor = new TextBox();
                valueProperty = TextBox.TextProperty;
            }
            editor.Margin = new Thickness(0, 2, 4, 2);
            editor.IsEnabled = !property.IsReadOnly;
            editor.SetBinding(valueProperty, new Binding(property.Name) { Source = SelectedObject, Mode = property.IsReadOnly ? BindingMode.OneWay : BindingMode.TwoWay });
            return editor;
        }
    }
}
