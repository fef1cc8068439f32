namespace OBNELIN.Marker.ClickAndTeachPlugin.JobElements
{
    /// <summary>Raised by a job element view to switch the workspace's rectangle selection.</summary>
    public delegate void StartSelectionModeEventHandler(object sender, ClickAndTeachSelectionModeArgument arg);

    /// <summary>Raised to show regions of interest on the workspace.</summary>
    public delegate void ShowRegionOfInterestOnWorkspaceEventHandler(object sender, ClickAndTeachShowWorkspaceRegionArgument arg);

    /// <summary>Raised to have the workspace rendered to an image; the answer comes as ClickAndTeachWorkspaceRenderedArgument.</summary>
    public delegate void RenderWorkspaceToImageEventHandler(object sender, ClickAndTeachRenderWorkspaceToImageArgument arg);

    /// <summary>Selection behaviour of the workspace rectangle: Single picks one rectangle, Default is the usual selection.</summary>
    public enum RectangleSelectionMode
    {
        Default,
        Single
    }

    /// <summary>Marks the click &amp; teach view model, whose picking mode follows the selection requests.</summary>
    public interface IClickAndTeachSelectionModeChanged
    {
    }

    /// <summary>Receives the selection rectangle the click &amp; teach view model calculated.</summary>
    public interface IClickAndTeachSelectionRectangleCalculated
    {
        void OnClickAndTeachSelectionRectangleCalculated(object sender, ClickAndTeachSelectionRectangleCalculatedArgument arg);
    }

    /// <summary>Asks the click &amp; teach view model to start or end the rectangle selection.</summary>
    public interface IClickAndTeachCanStartSelectionMode
    {
        event StartSelectionModeEventHandler StartSelectionMode;
    }

    /// <summary>Asks for the workspace as an image and receives it.</summary>
    public interface IClickAndTeachRenderWorkspaceToImage
    {
        event RenderWorkspaceToImageEventHandler RenderWorkspaceToImage;

        void OnClickAndTeachWorkspaceToImageRendered(object sender, ClickAndTeachWorkspaceRenderedArgument arg);
    }

    /// <summary>Asks to show its regions of interest on the workspace.</summary>
    public interface IClickAndTeachShowRegionOfInterestOnWorkspace
    {
        event ShowRegionOfInterestOnWorkspaceEventHandler ShowRegionOfInterestOnWorkspace;
    }
}
