namespace OBNELIN.ProcessingLib.Importer.Materialise
{
    public class ExecutionTiming
    {
        public StartMode StartMode { get; set; }
        /// <summary>
        /// The external trigger delay (in nanoseconds) before executing or 0 if not used
        /// </summary>
        public double Delay { get; set; }
        public int ReferenceID { get; set; }
        public override string ToString()
        {
            // Delay is in nanoseconds, so 1e-6 gives milliseconds. For example, 2,500,000 prints
            // as 2.5.
            return string.Format("StartMode:{0}; Delay:{1} [ms]; ReferenceID:{2}", this.StartMode, Delay * 1e-6, ReferenceID);
        }
    }
}
