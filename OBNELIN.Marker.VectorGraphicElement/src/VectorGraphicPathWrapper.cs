namespace OBNELIN.Marker.VectorGraphicElement
{
    /// <summary>One path of a flattened execution list with the pen and count it runs with.</summary>
    public class VectorGraphicPathWrapper
    {
        public VectorGraphicPath Path { get; set; }

        public int PenNumber { get; set; }

        public int Executions { get; set; } = 1;

        public bool IsFilling { get; set; }

        public bool IsNotMarked { get; set; }
    }
}
