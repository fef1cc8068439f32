using System;
using System.Collections.Generic;

namespace OBNELIN.SPICE3.Utils.SignalProcessing
{
    /// <summary>
    /// Sixth-order lag: six equal first-order (PT1) stages in series, sampled at SampleFrequency.
    /// Tau is the total lag (the tracking error), so each stage has the time constant Tau / 6.
    /// </summary>
    public class PT6
    {
        const int Order = 6;
        readonly double[] _stages = new double[Order];

        public double SampleFrequency { get; set; }
        public double Tau { get; set; }

        /// <summary>
        /// Sets every stage to value, as if the input had stayed at value forever.
        /// </summary>
        public void Reset(double value)
        {
            for (int i = 0; i < Order; i++)
                _stages[i] = value;
        }

        public double Filter(double input)
        {
            double dt = 1.0 / SampleFrequency;
            double alpha = dt / (Tau / Order + dt);
            for (int i = 0; i < Order; i++)
            {
                _stages[i] += alpha * (input - _stages[i]);
                input = _stages[i];
            }
            return input;
        }

        public IEnumerable<double> Filter(IEnumerable<double> input)
        {
            foreach (double value in input)
                yield return Filter(value);
        }
    }
}
