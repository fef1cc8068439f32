namespace OBNELIN.SPICE3.Utils
{
    /// <summary>
    /// An object that can be reset to its empty state for reuse, as ObjectPool does on return.
    /// </summary>
    public interface IClearable
    {
        void Clear();
    }
}
