/*
 * Keeps only running sums and extremes, so values are not stored. Average and Deviation are
 * computed from the sums on each read and are NaN until enough values have been added.
 */
using System;
using System.Collections.Generic;

namespace OBNELIN.ScanfieldManager
{
    /// <summary>
    /// Running count, mean, standard deviation and range of a series of values.
    /// </summary>
    public class Statistics
    {
        private double _sum;
        private double _sumOfSquares;

        public int Count { get; private set; }
        public double Minimum { get; private set; } = double.NaN;
        public double Maximum { get; private set; } = double.NaN;
        public double Average => Count > 0 ? _sum / Count : double.NaN;
        /// <summary>
        /// Sample deviation sqrt((Σx² − (Σx)²/n)/(n−1)). For 1, 2, 3: 14 − 36/3 = 2, divided by 2
        /// is 1, so the result is 1. Max(0, …) clamps small negatives caused by rounding.
        /// </summary>
        public double Deviation => Count > 1 ? Math.Sqrt(Math.Max(0, (_sumOfSquares - _sum * _sum / Count) / (Count - 1))) : double.NaN;

        public void AddRange(IEnumerable<double> values)
        {
            foreach (double value in values)
            {
                _sum += value;
                _sumOfSquares += value * value;
                // The first value sets Minimum and Maximum directly, because they start as NaN and
                // Math.Min or Math.Max with NaN would stay NaN.
                Minimum = Count == 0 ? value : Math.Min(Minimum, value);
                Maximum = Count == 0 ? value : Math.Max(Maximum, value);
                Count++;
            }
        }
    }
}
