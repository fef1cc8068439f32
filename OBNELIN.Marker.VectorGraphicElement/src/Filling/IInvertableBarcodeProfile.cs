namespace OBNELIN.Marker.VectorGraphicElement.Filling
{
    /// <summary>A filling that can fill the inverse of a shape, widened by a quiet zone.</summary>
    public interface IInvertableBarcodeProfile
    {
        bool Invert { get; set; }

        double QuietZone { get; set; }
    }
}
