namespace OBNELIN.Marker.VectorGraphicElement.GUI
{
    /// <summary>How many coordinates (x, y, z) a point editor shows.</summary>
    public static class DimensionVisibilityConverter
    {
        public const int MaxVisibleDimensions = 3;
    }
}
