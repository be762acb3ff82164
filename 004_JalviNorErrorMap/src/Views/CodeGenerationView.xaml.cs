/*
 * Shows the view model's generated code as a syntax-colored document in a rich text box. It
 * follows whichever view model is the DataContext and moves its PropertyChanged subscription from
 * the old one to the new one. The document is rebuilt when the code changes, when the view model
 * is swapped, or when the theme changes.
 */
using System.Windows;
using System.Windows.Controls;
using JalviNor.ErrorMap.Services;
using JalviNor.ErrorMap.ViewModels;

namespace JalviNor.ErrorMap.Views
{
    public partial class CodeGenerationView : UserControl
    {
        private CodeGenerationViewModel _viewModel;
        private bool _darkMode = false;

        public CodeGenerationView()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
        }

        public void SetTheme(string themeName)
        {
            _darkMode = themeName == "Dark";
            RefreshDocument();
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Unsubscribe from the old view model so it no longer triggers refreshes on this view.
            if (e.OldValue is CodeGenerationViewModel oldVm)
                oldVm.PropertyChanged -= OnViewModelPropertyChanged;

            _viewModel = e.NewValue as CodeGenerationViewModel;

            if (_viewModel != null)
                _viewModel.PropertyChanged += OnViewModelPropertyChanged;

            RefreshDocument();
        }

        private void OnViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(CodeGenerationViewModel.GeneratedCode))
                RefreshDocument();
        }

        private void RefreshDocument()
        {
            // With no view model an empty document is formatted, so stale text is not left
            // showing.
            var code = _viewModel?.GeneratedCode ?? string.Empty;
            CodeRichBox.Document = AcsplSyntaxFormatter.Format(code, _darkMode);
        }
    }
}
