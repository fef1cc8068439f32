namespace OBNELIN.Marker.UndoRedo
{
    /// <summary>Whether the user is asked before undo/redo history is given up.</summary>
    public enum StackPermissionType
    {
        Ask,
        Always,
        Never,
    }
}
