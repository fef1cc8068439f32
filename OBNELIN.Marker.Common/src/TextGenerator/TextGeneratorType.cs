namespace OBNELIN.Marker.Common.TextGenerator
{
    /// <summary>Kind of text source; the parts use several names for the same kind.</summary>
    public enum TextGeneratorType
    {
        String = 0,
        Null = String,
        None = String,
        Static = String,
        File = 1,
        Date = 2,
        Timestamp = Date,
        DateTime = Date,
        Increment = 3,
        IncrementNumber = Increment,
        IncrementalNumber = Increment,
        Incremental = Increment,
        IncrementalText = Increment,
        Custom = 4,
        CustomText = Custom,
    }
}
