using System;

namespace OBNELIN.Marker.Common.TextGenerator
{
    /// <summary>
    /// Counter text: Start, then every Batch values one Increment more, with MinDigits leading
    /// zeros.
    /// </summary>
    public class IncrementalNumber : BaseIncrementalTextGenerator
    {
        protected override void UpdateNextValue(bool peek, bool preUpdate, Guid? simulationID, bool isForced)
        {
            LastValue = GetCurrentIndex(peek || preUpdate).ToString(GetFormatString());
        }

        public override TextGeneratorType Type => TextGeneratorType.IncrementNumber;
    }
}
