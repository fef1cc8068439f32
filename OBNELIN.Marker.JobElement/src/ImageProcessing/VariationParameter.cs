/*
 * Bindable description of one numeric parameter that is varied around a base value. SetNextValue
 * advances Counter and derives CurrentValue, and Reset returns to the base. The Unit-prefixed
 * properties present stored values divided by Unit.
 */
using Newtonsoft.Json;
using Prism.Mvvm;

namespace OBNELIN.Marker.JobElement.ImageProcessing
{
    public class VariationParameter : BindableBase, IVariationParameter
    {
        private double _baseValue;
        private double _currentValue;
        private double _delta;
        private int _tryCount;
        private bool _isToggleDirection;
        private int _counter;


        /// <summary>
        /// Only the getter is internal; IsMyProcessingElement and ToString read it.
        /// </summary>
        public BaseImageProcessingVariationCapableElement ImageProcessingElement { internal get; set; }
        [JsonIgnore]    public bool IsEditable { get; set; }

        public string ModelPath { get; set; }
        public string PropertyTitle { get; set; }

        /// <summary>
        /// UnitBaseValue is derived from BaseValue, so its change is raised as well.
        /// </summary>
        public double BaseValue { get => _baseValue; set { SetProperty(ref _baseValue, value); RaisePropertyChanged(nameof(UnitBaseValue)); } }

        [JsonIgnore]
        public double UnitBaseValue { get => BaseValue / Unit; set => BaseValue = value * Unit; }

        public double CurrentValue { get => _currentValue; set { SetProperty(ref _currentValue, value); RaisePropertyChanged(nameof(UnitCurrentValue)); } }
        public double UnitCurrentValue => CurrentValue / Unit;

        public double Delta { get => _delta; set { SetProperty(ref _delta, value); RaisePropertyChanged(nameof(UnitDelta)); } }
        public double UnitDelta { get => Delta / Unit; set => Delta = value * Unit; }

        public int TryCount { get => _tryCount; set => SetProperty(ref _tryCount, value); }
        public bool IsToggleDirection { get => _isToggleDirection; set => SetProperty(ref _isToggleDirection, value); }

        public int Counter { get => _counter; set => SetProperty(ref _counter, value); }

        public double Unit { get; init; } = 1;

        public string FormatString { get; init; }

        public VariationParameter()
        {
        }

        /// <summary>
        /// The copy shares the same processing element reference; Unit and FormatString can be set
        /// here because constructors may assign init-only properties.
        /// </summary>
        public VariationParameter(VariationParameter source)
        {
            ImageProcessingElement = source.ImageProcessingElement;
            ModelPath = source.ModelPath;
            Unit = source.Unit;

            IsEditable = source.IsEditable;
            PropertyTitle = source.PropertyTitle;
            BaseValue = source.BaseValue;
            CurrentValue = source.CurrentValue;
            Delta = source.Delta;
            TryCount = source.TryCount;
            IsToggleDirection = source.IsToggleDirection;
            Counter = source.Counter;
            FormatString = source.FormatString;
        }

        public double SetNextValue()
        {
            Counter++;

            // Without toggling, offsets grow linearly: with Delta 0.5, Counter 1, 2 and 3 give
            // BaseValue plus 0.5, 1.0 and 1.5.
            double newValue = Delta * Counter;

            // With toggling, odd counters add Delta*Counter and even counters subtract
            // Delta*(Counter-1); Delta 0.5 gives +0.5, -0.5, +1.5, -1.5 for Counter 1 to 4.
            if (IsToggleDirection)
            {
                int sign = Counter % 2 == 0 ? 1 : -1;

                if (sign == 1)
                {
                    newValue = -Delta * (Counter - 1);
                }
                else
                {
                    newValue = Delta * Counter;
                }
            }

            CurrentValue = BaseValue + newValue;

            return CurrentValue;
        }

        public void Reset()
        {
            CurrentValue = BaseValue;
            // Zeroing the counter makes the next SetNextValue start again at Counter 1.
            Counter = 0;
        }

        public bool IsMyProcessingElement(BaseImageProcessingVariationCapableElement elem)
        {
            return ImageProcessingElement == elem;
        }

        public override string ToString()
        {
            // N3 prints three decimals using the current culture's number format.
            return $"Variation: {ImageProcessingElement} \"{PropertyTitle}\" =>  {CurrentValue:N3} ";
        }
    }
}
