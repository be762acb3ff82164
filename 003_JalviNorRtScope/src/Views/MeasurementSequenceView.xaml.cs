/*
 * Code-behind for an editor of a list of measurement steps. The add, remove and move buttons
 * forward to the view model found in DataContext and then scroll the list to the selected step.
 * The start and stop buttons only raise StartRequested and StopRequested, so the host must handle
 * them. The host then calls SetStatus and SetRunning to show the run state. Vm is read again on
 * every use, so a new DataContext takes effect at once.
 */
using System;
using System.Windows;
using DevExpress.Xpf.Editors.Settings;
using JalviNor.RtScope.ViewModels;
using UserControl = System.Windows.Controls.UserControl;

namespace JalviNor.RtScope.Views
{
    public partial class MeasurementSequenceView : UserControl
    {
        /// <summary>
        /// The 'as' cast yields null when DataContext is missing or of another type, which is why
        /// every handler guards against null.
        /// </summary>
        private MeasurementSequenceViewModel Vm => DataContext as MeasurementSequenceViewModel;

        public event EventHandler StartRequested;
        public event EventHandler StopRequested;

        public MeasurementSequenceView()
        {
            InitializeComponent();
            CmbTarget.ItemsSource = Enum.GetValues(typeof(MeasurementTarget));
            CmbActionType.ItemsSource = Enum.GetValues(typeof(MeasurementActionType));

            // The buffer index column's editor settings live in the list's resources, so each time
            // DataContext changes they get the new view model's AvailableBufferIndices, or null
            // when there is no such view model.
            DataContextChanged += (s, e) =>
            {
                ((ComboBoxEditSettings)LstSteps.Resources["BufferIndexEditSettings"]).ItemsSource = Vm?.AvailableBufferIndices;
            };
        }

        private void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            var vm = Vm;
            if (vm == null) return;
            vm.AddStep();
            // Scrolls to whatever SelectedStep holds after AddStep has run.
            LstSteps.ScrollIntoView(vm.SelectedStep);
        }

        private void BtnDel_Click(object sender, RoutedEventArgs e)
        {
            Vm?.RemoveSelected();
        }

        private void BtnUp_Click(object sender, RoutedEventArgs e)
        {
            // MoveSelected gets -1 here and 1 in BtnDown_Click, and the scroll is skipped when
            // nothing is selected.
            Vm?.MoveSelected(-1);
            if (Vm?.SelectedStep != null)
                LstSteps.ScrollIntoView(Vm.SelectedStep);
        }

        private void BtnDown_Click(object sender, RoutedEventArgs e)
        {
            Vm?.MoveSelected(1);
            if (Vm?.SelectedStep != null)
                LstSteps.ScrollIntoView(Vm.SelectedStep);
        }

        public enum SequenceRunState { Idle, Running, Error }

        private void BtnSequenceStart_Click(object sender, RoutedEventArgs e)
        {
            // Does not touch the view model; running the sequence is left to the listeners of this
            // event.
            StartRequested?.Invoke(this, EventArgs.Empty);
        }

        private void BtnSequenceStop_Click(object sender, RoutedEventArgs e)
        {
            StopRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Reads back the text last set by SetStatus.
        /// </summary>
        public string StatusText => TxtSequenceStatus.Text;

        /// <summary>
        /// Each state gets its own fill, and Idle or any other value falls to the default; a new
        /// brush is made on every call, and null text shows as empty.
        /// </summary>
        public void SetStatus(SequenceRunState state, string text)
        {
            switch (state)
            {
                case SequenceRunState.Running:
                    EllSequenceStatus.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x00, 0xC8, 0x50));
                    break;
                case SequenceRunState.Error:
                    EllSequenceStatus.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xCC, 0x33, 0x33));
                    break;
                default:
                    EllSequenceStatus.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x88, 0x88, 0x88));
                    break;
            }
            TxtSequenceStatus.Text = text ?? "";
        }

        /// <summary>
        /// Start and Stop are always enabled oppositely, and while running the four editing buttons
        /// are off, so steps cannot be added, removed or reordered through them.
        /// </summary>
        public void SetRunning(bool running)
        {
            BtnSequenceStart.IsEnabled = !running;
            BtnSequenceStop.IsEnabled = running;
            BtnAdd.IsEnabled = !running;
            BtnDel.IsEnabled = !running;
            BtnUp.IsEnabled = !running;
            BtnDown.IsEnabled = !running;
        }
    }
}
