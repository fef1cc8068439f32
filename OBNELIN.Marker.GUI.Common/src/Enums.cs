namespace OBNELIN.Marker.GUI.Common
{
    // The GUI settings' choices. Member names follow the enum texts of OBNELIN.Marker.Assets;
    // the other names are the ones the code uses for the same choice.

    public enum SpeedUnit
    {
        mmps = 0,
        MillimeterPerSecond = mmps,
        mps = 1,
        MetersPerSecond = mps,
    }

    public enum PowerUnit
    {
        Percent = 0,
        Watts = 1,
        Watt = Watts,
    }

    public enum MagnificationUnit
    {
        Relative = 0,
        Absolute = 1,
    }

    /// <summary>What a click on the 2D workspace does; only Selector shows the resize frame.</summary>
    public enum RenderEditMode
    {
        Selector = 0,
    }

    /// <summary>When the workspace centres the view on the selected commands.</summary>
    public enum CenterMode
    {
        Never = 0,
        None = Never,
        IfNotInViewport = 1,
        Always = 2,
        CenterToCenter = Always,
        CenterCommand = 3,
    }

    public enum DimensionMode
    {
        Auto = 0,
        TwoD = 1,
        TreeD = 2,
    }

    public enum LayoutType
    {
        Default = 0,
        Simplified = 1,
        ProcessControl = Simplified,
    }

    /// <summary>When a process scale or transformation is reset to its default.</summary>
    public enum ResetMode
    {
        Never = 0,
        Startup = 1,
        On = Startup,
        Execution = 2,
        WhenMarking = Execution,
    }

    public enum ZoomMode
    {
        In = 0,
        ZoomIn = In,
        Out = 1,
        ZoomOut = Out,
        AllItems = 2,
        FitInView = AllItems,
        Selected = 3,
        Selection = 4,
        Workspace = 5,
    }

    /// <summary>What the GUI does on a device's monitoring message. Flags: actions combine.</summary>
    [Flags]
    public enum MonitoringAction
    {
        Disabled = 0,
        None = Disabled,
        Ignore = Disabled,
        Notification = 1,
        ToolTip_Notification = 2,
        DeviceMessages = 4,
        Warning = 8,
        ShowErrorDialog = Warning,
        Abort = 16,
        AbortJob = Abort,
        AddEmailLogger = 32,
    }
}
