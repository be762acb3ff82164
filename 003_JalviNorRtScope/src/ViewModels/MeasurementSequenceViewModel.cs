/*
 * Edits an ordered list of measurement steps for one connection and stores it through
 * RtScopeConfigService. SetConnection should run first: it records the address and port, loads the
 * saved steps and then rebuilds the buffer index choices. Collection changes and most step
 * property changes call Save. Save does nothing while loading or before an address and a positive
 * port are set. Every collection change renumbers the steps from 1 and raises EnabledSteps so that
 * bindings refresh.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using JalviNor.RtScope.Models;
using JalviNor.RtScope.Services;

namespace JalviNor.RtScope.ViewModels
{
    public class MeasurementSequenceViewModel : ObservableObject
    {
        /// <summary>
        /// While this is true, Save returns early, so clearing and refilling Steps during Load
        /// never writes a half-built list back.
        /// </summary>
        private bool _isLoading;

        /// <summary>
        /// This count is used whenever the system reports zero or fewer buffers.
        /// </summary>
        private const int FALLBACK_BUFFER_COUNT = 10;

        public ObservableCollection<MeasurementStep> Steps { get; } = new ObservableCollection<MeasurementStep>();
        public ObservableCollection<int> AvailableBufferIndices { get; } = new ObservableCollection<int>();

        public MeasurementSequenceViewModel()
        {
            Steps.CollectionChanged += Steps_CollectionChanged;
            // Passing 0 gives the choices 0 to 9 before any connection is known.
            RebuildBufferIndices(0);
        }

        private void RebuildBufferIndices(int systemBufferCount)
        {
            int count = systemBufferCount > 0 ? systemBufferCount : FALLBACK_BUFFER_COUNT;

            int maxUsed = Steps.Count > 0 ? Steps.Max(s => s.BufferIndex) : -1;
            // For example, with a system count of 4 and a step on BufferIndex 6, the count becomes
            // 7, so that step's index stays in the list.
            if (maxUsed >= count) count = maxUsed + 1;

            // The collection is get-only, so it is cleared and refilled in place, and bindings
            // keep the same instance.
            AvailableBufferIndices.Clear();
            for (int i = 0; i < count; i++)
                AvailableBufferIndices.Add(i);
        }

        public string IpAddress { get; private set; }
        public int Port { get; private set; }

        private MeasurementStep _selectedStep;
        public MeasurementStep SelectedStep
        {
            get => _selectedStep;
            set => SetField(ref _selectedStep, value);
        }

        private int _sequenceRepeatCount = 1;
        public int SequenceRepeatCount
        {
            get => _sequenceRepeatCount;
            set
            {
                // The value is clamped to 1 through 10000, so 0 becomes 1 and 20000 becomes 10000.
                // Save runs only when SetField reports a change.
                if (SetField(ref _sequenceRepeatCount, System.Math.Max(1, System.Math.Min(10000, value))))
                    Save();
            }
        }

        /// <summary>
        /// A new array is built from the current flags on each read.
        /// </summary>
        public MeasurementStep[] EnabledSteps => Steps.Where(step => step.IsEnabled).ToArray();

        public MeasurementStep AddStep()
        {
            // With a selection, the new step is a clone inserted right after it; with no
            // selection, a default step is appended at the end.
            MeasurementStep step = SelectedStep != null ? SelectedStep.Clone() : new MeasurementStep();

            int index = SelectedStep != null ? Steps.IndexOf(SelectedStep) + 1 : Steps.Count;
            // Insert raises CollectionChanged, which hooks the new step, renumbers the list and
            // saves.
            Steps.Insert(index, step);
            SelectedStep = step;
            return step;
        }

        public void RemoveSelected()
        {
            MeasurementStep step = SelectedStep;
            if (step == null) return;

            int idx = Steps.IndexOf(step);
            Steps.Remove(step);
            if (Steps.Count == 0) { SelectedStep = null; return; }

            // For example, removing the last of three steps selects the new last step at index 1,
            // while removing a middle step selects the step that moved into its place.
            SelectedStep = Steps[System.Math.Min(idx, Steps.Count - 1)];
        }

        public void MoveSelected(int delta)
        {
            MeasurementStep step = SelectedStep;
            if (step == null) return;

            int idx = Steps.IndexOf(step);
            int newIdx = idx + delta;

            // IndexOf returns -1 when the selection is not in the list. A move past either end,
            // such as delta -1 on the first step, does nothing.
            if (idx < 0 || newIdx < 0 || newIdx >= Steps.Count) return;

            Steps.Move(idx, newIdx);
            SelectedStep = step;
        }

        private void Steps_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Clear raises a Reset with OldItems null, so Load detaches handlers itself before
            // clearing.
            if (e.OldItems != null)
                foreach (MeasurementStep step in e.OldItems)
                    step.PropertyChanged -= Step_PropertyChanged;

            if (e.NewItems != null)
                foreach (MeasurementStep step in e.NewItems)
                    step.PropertyChanged += Step_PropertyChanged;

            // Setting StepNumber raises step changes that Step_PropertyChanged ignores, so
            // renumbering alone does not save.
            RenumberSteps();

            OnPropertyChanged("EnabledSteps");
            Save();
        }

        private void RenumberSteps()
        {
            for (int i = 0; i < Steps.Count; i++)
                Steps[i].StepNumber = i + 1;
        }

        private void Step_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsEnabled")
                OnPropertyChanged("EnabledSteps");

            // DisplaySummary and StepNumber are derived or positional, so they return here and
            // skip the save.
            if (e.PropertyName == "DisplaySummary") return;
            if (e.PropertyName == "StepNumber") return;

            Save();
        }

        public void SetConnection(string ip, int port, int systemBufferCount)
        {
            IpAddress = ip;
            Port = port;
            Load();
            // Load runs before the rebuild so that the highest BufferIndex among the loaded steps
            // extends the list.
            RebuildBufferIndices(systemBufferCount);
        }

        public void Save()
        {
            if (_isLoading) return;
            if (string.IsNullOrEmpty(IpAddress) || Port <= 0) return;

            RtScopeConnectionSettings settings = RtScopeConfigService.Instance.GetOrCreateSettings(IpAddress, Port);
            // A missing sequence block is created and attached to the settings in the same
            // expression.
            MeasurementSequenceSettings seq = settings.MeasurementSequence ?? (settings.MeasurementSequence = new MeasurementSequenceSettings());

            seq.SequenceRepeatCount = SequenceRepeatCount;
            // Target and ActionType are stored as enum text; Load turns them back into values with
            // ParseTarget and ParseActionType.
            seq.Steps = Steps.Select(step => new MeasurementStepConfig
            {
                IsEnabled = step.IsEnabled,
                Name = step.Name,
                RepeatCount = step.RepeatCount,
                RepeatDelaySec = step.RepeatDelaySec,
                Target = step.Target.ToString(),
                DurationSec = step.DurationSec,
                ActionType = step.ActionType.ToString(),
                BufferIndex = step.BufferIndex,
                UseLabel = step.UseLabel,
                Label = step.Label
            }).ToList();

            RtScopeConfigService.Instance.Save();
        }

        public void Load()
        {
            if (string.IsNullOrEmpty(IpAddress)) return;

            RtScopeConnectionSettings settings = RtScopeConfigService.Instance.GetSettings(IpAddress);
            MeasurementSequenceSettings seq = settings?.MeasurementSequence;

            _isLoading = true;
            try
            {
                foreach (MeasurementStep step in Steps)
                    step.PropertyChanged -= Step_PropertyChanged;

                Steps.Clear();

                // The field is written directly to avoid the setter's Save, and the change is
                // raised by hand; stored values below 1 load as 1.
                _sequenceRepeatCount = seq != null
                    ? System.Math.Max(1, seq.SequenceRepeatCount)
                    : 1;
                OnPropertyChanged("SequenceRepeatCount");

                if (seq?.Steps != null)
                {
                    foreach (MeasurementStepConfig c in seq.Steps)
                    {
                        // Entries whose action type is not supported are skipped and do not appear
                        // in Steps.
                        if (!MeasurementStep.IsSupportedActionType(c.ActionType)) continue;

                        // A null Name or Label becomes empty, and a non-positive duration becomes
                        // 5 seconds. Each Add hooks the step and renumbers, but Save is
                        // suppressed.
                        Steps.Add(new MeasurementStep
                        {
                            IsEnabled = c.IsEnabled,
                            Name = c.Name ?? "",
                            RepeatCount = c.RepeatCount,
                            RepeatDelaySec = c.RepeatDelaySec,
                            Target = MeasurementStep.ParseTarget(c.Target),
                            DurationSec = c.DurationSec > 0 ? c.DurationSec : 5.0,
                            ActionType = MeasurementStep.ParseActionType(c.ActionType),
                            BufferIndex = c.BufferIndex,
                            UseLabel = c.UseLabel,
                            Label = c.Label ?? ""
                        });
                    }
                }

                // This selects the first step, or null when nothing loaded.
                SelectedStep = Steps.FirstOrDefault();
            }
            finally
            {
                // The flag is reset in finally, so a throw while loading does not block saves
                // afterwards.
                _isLoading = false;
            }

            OnPropertyChanged("EnabledSteps");
        }
    }
}
