/*
 * Collects vector counts and timings for one list run, and can be reset with Clear. ToString
 * scales the times by 0.001 and labels them ms, and labels the per-vector ratio us. For example,
 * ComputationTime 2500 with 1000 micro vectors prints 2.500ms (=2.5us/uv).
 */
using System.Globalization;

namespace OBNELIN.SPICE3 {
    public class ListExecutionStats {
        public int MacroVectors { get; set; }
        public int MicroVectors { get; set; }
        public double ComputationTime { get; set; }
        public double ExecutionTime { get; set; }
        /// <summary>
        /// Returns NaN instead of dividing when there are no micro vectors, or the count is
        /// negative.
        /// </summary>
        public double ComputationTimePerMicroVector => (MicroVectors <= 0) ? double.NaN : (ComputationTime / MicroVectors);

        public void Clear() {
            MacroVectors = 0;
            MicroVectors = 0;
            ComputationTime = 0;
            ExecutionTime = 0;
        }

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "MacroVectors = {0} MicroVectors = {1} ComputationTime = {2:F3}ms (={3:F1}us/uv) ExecutionTime = {4:F3}ms", MacroVectors, MicroVectors, 0.001 * ComputationTime, ComputationTimePerMicroVector, 0.001 * ExecutionTime);

    }
}
