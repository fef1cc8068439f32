namespace OBNELIN.SPICE3.Utils
{
    /// <summary>
    /// A point of any dimension; the Point* structs implement it.
    /// </summary>
    public interface IPoint
    {
        int Dimensions { get; }
    }

    /// <summary>
    /// A point with double components, indexed 0..Dimensions-1.
    /// </summary>
    public interface IPointDouble : IPoint
    {
        double this[int index] { get; set; }
    }

    /// <summary>
    /// A point with integer components, indexed 0..Dimensions-1.
    /// </summary>
    public interface IPointInt : IPoint
    {
        int this[int index] { get; set; }
    }
}
