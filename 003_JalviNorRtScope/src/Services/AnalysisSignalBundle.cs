/*
 * Immutable named group of signal names, used to group a record's signals by chart; a null name
 * list becomes an empty list.
 */
using System.Collections.Generic;

namespace JalviNor.RtScope.Services {
    public sealed class AnalysisSignalBundle {
        public AnalysisSignalBundle(string displayName, IReadOnlyList<string> signalNames) {
            DisplayName = displayName;
            SignalNames = signalNames ?? new List<string>();
        }

        public string DisplayName { get; }

        public IReadOnlyList<string> SignalNames { get; }
    }
}
