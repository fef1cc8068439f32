namespace OBNELIN.Marker.Profile.Model
{
    public enum MarkingMode
    {
    }

    public enum IterationLevel
    {
    }

    public enum ScanDirection
    {
    }

    public enum BitmapMode
    {
    }

    public enum MarkOnTheFlyMode
    {
    }

    public enum LaserOutputMode
    {
    }

    public enum LaserControllerFeatureType
    {
    }

    public enum ModulationType
    {
    }

    public enum PowerTarget
    {
    }

    public enum Polarity
    {
    }

    public enum LmWidthDefinition
    {
    }
}
