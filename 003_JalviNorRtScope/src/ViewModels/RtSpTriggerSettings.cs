/*
 * Wraps an ExternalTriggerCondition with an enabled flag and passes every condition change on as a
 * "Condition" change, so bindings on the wrapper refresh.
 */
using JalviNor.RtScope.Services;

namespace JalviNor.RtScope.ViewModels
{
    public class RtSpTriggerSettings : ObservableObject
    {
        private bool _enabled;

        public ExternalTriggerCondition Condition { get; } = new ExternalTriggerCondition();

        public RtSpTriggerSettings()
        {
            Condition.PropertyChanged += (s, e) =>
            {
                OnPropertyChanged("Condition");
            };
        }

        public bool Enabled
        {
            get => _enabled;
            set => SetField(ref _enabled, value);
        }

        public RtSpTriggerSettings CloneCondition()
        {
            // The copy takes only the condition; its Enabled flag keeps the default, false.
            RtSpTriggerSettings copy = new RtSpTriggerSettings();
            copy.Condition.CopyFrom(Condition);

            return copy;
        }

        public void CopyConditionFrom(RtSpTriggerSettings src)
        {
            // A null source leaves the condition unchanged.
            if (src == null) return;
            Condition.CopyFrom(src.Condition);
        }

        public string BuildSummary() => Condition.BuildSummary();
    }
}
