/*
 * Holds the pen numbers and pass settings of an execution sequence as bindable values. Nullable
 * fields fall back to defaults when read, and dependent properties are re-raised when their source
 * changes.
 */
using Prism.Mvvm;

namespace OBNELIN.Marker.VectorGraphicElement.GUI
{
    public class ExecutionSequenceViewModel : BindableBase
    {
        private int? _executions = 1;
        private int? _outlinePenNumber = 1;
        private int? _fillingPenNumber;
        private int _defaultOutlinePenNumber = 1;
        private int? _defaultFillingPenNumber;
        private bool? _isInfinitePasses = false;

        /// <summary>
        /// The getter reports 1 while the field is null, so bindings never read an empty execution
        /// count.
        /// </summary>
        public int? Executions { get => _executions ?? 1; set => SetProperty(ref _executions, value); }
        public int? OutlinePenNumber 
        { 
            get => _outlinePenNumber; 
            set
            {
                SetProperty(ref _outlinePenNumber, value);
                // DefaultFillingPenNumber falls back on OutlinePenNumber, so it must be re-raised
                // whenever the outline pen changes.
                RaisePropertyChanged(nameof(DefaultFillingPenNumber));
            }
        }
        public int? FillingPenNumber { get => _fillingPenNumber; set => SetProperty(ref _fillingPenNumber, value); }

        public int DefaultOutlinePenNumber { get => _defaultOutlinePenNumber; set => SetProperty(ref _defaultOutlinePenNumber, value); }
        public int? DefaultFillingPenNumber
        {
            // The fallback chain runs explicit default, then outline pen, then default outline
            // pen. For example, with no explicit value and outline pen 3, the result is 3. With
            // the outline pen also null, the result is DefaultOutlinePenNumber.
            get => _defaultFillingPenNumber ?? OutlinePenNumber ?? DefaultOutlinePenNumber;
            set => SetProperty(ref _defaultFillingPenNumber, value);
        }
        public bool? IsInfinitePasses
        {
            get => _isInfinitePasses;
            set
            {
                SetProperty(ref _isInfinitePasses, value);
                RaisePropertyChanged(nameof(IsNumberedPasses));
            }
        }

        public bool? IsNumberedPasses
        {
            // This is the inverse of IsInfinitePasses. A null (undecided) state stays null.
            get => IsInfinitePasses is null ? null : !IsInfinitePasses;
            set
            {
                // Setting false or null leaves IsInfinitePasses unchanged; the notification makes
                // the binding re-read the computed value.
                if (value is true) IsInfinitePasses = false;

                RaisePropertyChanged(nameof(IsNumberedPasses));
            }
        }

        public override string ToString()
        {
            return $"{OutlinePenNumber}/{DefaultOutlinePenNumber}, {FillingPenNumber}/{DefaultFillingPenNumber}, {Executions}/{IsInfinitePasses}";
        }
    }
}
