namespace OBNELIN.Marker.GUI.Common.Interactivity
{
    /// <summary>
    /// Which buttons a dialog shows when the caller passes no "Actions" of its own. Flags, so a
    /// caller may combine a button set with Apply.
    /// </summary>
    [Flags]
    public enum ConfirmationType
    {
        // 0, as the OK button is the first (confirming) action: callers compare the chosen
        // action index with (int)Ok.
        Ok = 0,
        OK = Ok,
        OkOnly = Ok,
        OkOnlyButton = Ok,
        OkCancel = 2,
        YesNo = 4,
        YesNoOption = YesNo,
        YesNoCancel = 8,
        Apply = 16,
        Copy = 32,
        OkCancelCopy = OkCancel | Copy,
        Save = 64,
        CloseOnlyButton = 128,
        ReadOnly = CloseOnlyButton,
        Warning = 256,
        Custom = 512,
        Complex = 1024,
        MassModifyPens = 2048,
        OneWay = 4096,
        Callback = 8192,
        ObrotorDialogWindow = 16384,
    }

    /// <summary>
    /// Dialog result parameter names.
    /// </summary>
    public static class ParameterNames
    {
        /// <summary>The index of the chosen action; 0 is the confirming one.</summary>
        public const string ConfirmationResult = "SelectedActionIndex";
    }

    /// <summary>
    /// How a modal dialog window may be sized.
    /// </summary>
    public enum DialogResizeMode
    {
        Default,
        Resizable,
        NonResizable,
        Stretched,
    }
}
