/*
 * Same working-copy pattern for RtSpTriggerSettings, with a single Condition in place of a channel
 * choice. Controls bind to the object returned by CloneCondition, and Apply copies it back before
 * closing. The operator list is refreshed whenever the condition's value type changes.
 */
using System.Windows;
using DevExpress.Xpf.Core;
using JalviNor.RtScope.ViewModels;

namespace JalviNor.RtScope.Views
{
    public partial class RtSpTriggerOptionWindow : ThemedWindow
    {
        private readonly RtSpTriggerSettings _target;
        private readonly RtSpTriggerSettings _working;

        public RtSpTriggerOptionWindow(RtSpTriggerSettings settings)
        {
            InitializeComponent();
            _target     = settings;
            // All edits go to this object, so the original is untouched until Apply.
            _working    = settings.CloneCondition();

            CmbSpValueType.ItemsSource = System.Enum.GetValues(typeof(ExternalValueType));
            ApplyCompareOps();

            DataContext = _working;

            // Keeps CmbSpCompare in step with the selected value type.
            _working.Condition.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(ExternalTriggerCondition.ValueType))
                    ApplyCompareOps();
            };
        }

        private void ApplyCompareOps()
        {
            CmbSpCompare.ItemsSource = ExternalTriggerCondition.GetCompareOps(_working.Condition.ValueType);
        }

        private void BtnApply_Click(object sender, RoutedEventArgs e)
        {
            _target.CopyConditionFrom(_working);
            Close();
        }

        /// <summary>
        /// Closing without CopyConditionFrom discards the edits.
        /// </summary>
        private void BtnCancel_Click(object sender, RoutedEventArgs e) => Close();
    }
}
