namespace OBNELIN.Marker.GUI.Common
{
    /// <summary>
    /// What a move of selected thumbs applies to.
    /// </summary>
    public enum MoveThumbScope
    {
        ThumbsOnly,
        JobElement,
        Layer,
        Path,
    }
}
