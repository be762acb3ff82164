/*
 * Base for error-map tree nodes that holds a display name and a zone number; changing either one
 * also announces TreeLabel, which each subclass derives and bound tree views read.
 */
using DevExpress.Mvvm;
using System;

namespace JalviNor.ErrorMap.Models
{
    public abstract class ErrorMapNodeBase : ViewModelBase
    {
        private string _displayName = "New Map";
        
        public string DisplayName
        {
            get => _displayName;
            set
            {
                if (SetProperty(ref _displayName, value, () => DisplayName))
                    RaisePropertyChanged(() => TreeLabel);
            }
        }

        private int _zone = 0;
        public int Zone
        {
            get => _zone;
            set
            {
                // Zone is clamped into 0..4 before it is stored, so 7 becomes 4 and -2 becomes 0.
                var clamped = System.Math.Max(0, System.Math.Min(4, value));
                if (SetProperty(ref _zone, clamped, () => Zone))
                    RaisePropertyChanged(() => TreeLabel);
            }
        }

        public abstract string TreeLabel { get; }
    }
}
