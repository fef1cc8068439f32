/*
 * Describes one datablock entry of a job: its layer, IDs, tile, parameter-set ID and optional
 * timings, plus a file ID, a long file position, and jump and mark distances with segment counts.
 */
namespace OBNELIN.ProcessingLib.Importer.Materialise
{
    internal class JobDataBlock
    {
        public double Layer { get; set; }
        public int BlockID { get; set; }
        public int Tile { get; set; }
        public int PartID { get; set; }
        public int FieldID { get; set; }
        public int LpsID { get; set; }
        public ExecutionTiming[]? ExecutionTimings { get; set; }

        public int FileID { get; set; }
        public long FilePosition { get; set; }
        public double JumpDistance { get; set; }
        public int JumpSegments { get; set; }
        public double MarkDistance { get; set; }
        public int MarkSegments { get; set; }

        /// <summary>
        /// Leaves out the distance and segment fields, and prints an empty Timings value when
        /// ExecutionTimings is null.
        /// </summary>
        public override string ToString()
        {
            return string.Format("Layer: {0}, BlockID: {1}, Tile: {2}, PartID: {3},  FieldID: {4}, LpsID: {5}, Timings: {6}, FileID: {7}, FilePosition: {8}", this.Layer, this.BlockID, this.Tile, this.PartID, this.FieldID, this.LpsID, this.ExecutionTimings?.Length, this.FileID, this.FilePosition);
        }
    }
}
