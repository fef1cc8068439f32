namespace OBNELIN.Marker.Job.Executor
{
    /// <summary>
    /// How a profile's filter set is applied: None ignores it, White keeps only what it lists,
    /// Black drops what it lists. Whitelist/Include and Deny are the callers' other names.
    /// </summary>
    public enum ListType
    {
        None = 0,
        White = 1,
        Whitelist = White,
        Include = White,
        Black = 2,
        Deny = Black
    }

    /// <summary>
    /// The pool a list id of a profile's ListPoolMap belongs to. Static (PoolOne) lists hold one
    /// element each; Stream (PoolTwo) lists are refilled while an element is streamed. A Virtual
    /// list serves as a static one. The other names are the callers' names of the static pool.
    /// </summary>
    public enum PoolType
    {
        Static = 0,
        PoolOne = Static,
        Pool1 = Static,
        First = Static,
        Default = Static,
        Normal = Static,
        Stream = 1,
        PoolTwo = Stream,
        Virtual = 2
    }

    /// <summary>
    /// What an executor marks of a job element: the element itself (Job), one pass of it, or a
    /// preview figure (outline, bounding rectangle, convex hull).
    /// </summary>
    public enum PreviewMode
    {
        JobElement = 0,
        Job = JobElement,
        BoundingRectangle = 1,
        ConvexHull = 2,
        Outline = 3,
        JobElementSingleSequence = 4,
        LivePreview = 5
    }
}
