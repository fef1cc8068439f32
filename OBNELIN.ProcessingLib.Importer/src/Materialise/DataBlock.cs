/*
 * Holds the commands built for one block together with its block, field and part IDs and optional
 * execution timings. CommandList starts as an empty list with a private setter, and ToString
 * prints the command and timing counts, or NULL when either is missing.
 */
using OBNELIN.SPICE3.ClientLib;

namespace OBNELIN.ProcessingLib.Importer.Materialise
{
    public class DataBlock
    {
        public int BlockID { get; set; }
        public int FieldID { get; set; }
        public int PartID { get; set; }
        public CommandList CommandList { get; private set; } = new CommandList();
        public ExecutionTiming[]? ExecutionTimings { get; set; }

        public override string ToString()
        {
            var commandInfo = CommandList is null ? "NULL" : string.Format("{0}", CommandList.Count);
            var timingInfo = ExecutionTimings is null ? "NULL" : string.Format("{0}", ExecutionTimings.Length);
            return string.Format("DataBlock: [BlockID={0}, FieldID={1}, PartID={2}, Timings=[{3}], Commands=[{4}]]", BlockID, FieldID, PartID, timingInfo, commandInfo);
        }

        public DataBlock()
        {

        }
    }
}
