namespace OBNELIN.Marker.Assets {
    public partial class Enums {
        
        /// <summary>
        ///   Looks up a localized string similar to None.
        /// </summary>
        public static string OBNELIN_Marker_Device_PositionDecoder_PositionDecoderFlags___None {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.Device.PositionDecoder.PositionDecoderFlags___None", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Primary.
        /// </summary>
        public static string OBNELIN_Marker_Device_PositionDecoder_PositionDecoderRole___Primary {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.Device.PositionDecoder.PositionDecoderRole___Primary", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Secondary.
        /// </summary>
        public static string OBNELIN_Marker_Device_PositionDecoder_PositionDecoderRole___Secondary {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.Device.PositionDecoder.PositionDecoderRole___Secondary", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Delay.
        /// </summary>
        public static string OBNELIN_Marker_Device_ScanController_ScanControllerAutomationFeatureType___Delay {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.Device.ScanController.ScanControllerAutomationFeatureType___Delay", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Mark in progress.
        /// </summary>
        public static string OBNELIN_Marker_Device_ScanController_ScanControllerAutomationFeatureType___MarkInProgress {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.Device.ScanController.ScanControllerAutomationFeatureType___MarkInProgress", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to None.
        /// </summary>
        public static string OBNELIN_Marker_Device_ScanController_ScanControllerAutomationFeatureType___None {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.Device.ScanController.ScanControllerAutomationFeatureType___None", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Wait for external start.
        /// </summary>
        public static string OBNELIN_Marker_Device_ScanController_ScanControllerAutomationFeatureType___WaitForExternalStart {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.Device.ScanController.ScanControllerAutomationFeatureType___WaitForExternalStart", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Write port.
        /// </summary>
        public static string OBNELIN_Marker_Device_ScanController_ScanControllerAutomationFeatureType___WritePort {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.Device.ScanController.ScanControllerAutomationFeatureType___WritePort", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Write serial port.
        /// </summary>
        public static string OBNELIN_Marker_Device_ScanController_ScanControllerAutomationFeatureType___WriteSerialPort {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.Device.ScanController.ScanControllerAutomationFeatureType___WriteSerialPort", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Aborted.
        /// </summary>
        public static string OBNELIN_Marker_Device_ScanController_ScannerError___Aborted {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.Device.ScanController.ScannerError___Aborted", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Execution.
        /// </summary>
        public static string OBNELIN_Marker_Device_ScanController_ScannerError___Execution {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.Device.ScanController.ScannerError___Execution", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Fatal.
        /// </summary>
        public static string OBNELIN_Marker_Device_ScanController_ScannerError___Fatal {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.Device.ScanController.ScannerError___Fatal", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to List.
        /// </summary>
        public static string OBNELIN_Marker_Device_ScanController_ScannerError___List {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.Device.ScanController.ScannerError___List", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to List execution.
        /// </summary>
        public static string OBNELIN_Marker_Device_ScanController_ScannerError___ListExecution {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.Device.ScanController.ScannerError___ListExecution", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to List not found.
        /// </summary>
        public static string OBNELIN_Marker_Device_ScanController_ScannerError___ListNotFound {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.Device.ScanController.ScannerError___ListNotFound", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Misc.
        /// </summary>
        public static string OBNELIN_Marker_Device_ScanController_ScannerError___Misc {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.Device.ScanController.ScannerError___Misc", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Not connected.
        /// </summary>
        public static string OBNELIN_Marker_Device_ScanController_ScannerError___NotConnected {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.Device.ScanController.ScannerError___NotConnected", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Out of field.
        /// </summary>
        public static string OBNELIN_Marker_Device_ScanController_ScannerError___OutOfField {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.Device.ScanController.ScannerError___OutOfField", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Scanner communication.
        /// </summary>
        public static string OBNELIN_Marker_Device_ScanController_ScannerError___ScannerCommunication {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.Device.ScanController.ScannerError___ScannerCommunication", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Version mismatch.
        /// </summary>
        public static string OBNELIN_Marker_Device_ScanController_ScannerError___VersionMismatch {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.Device.ScanController.ScannerError___VersionMismatch", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to East.
        /// </summary>
        public static string OBNELIN_Marker_Device_ScanHead_Orientation___East {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.Device.ScanHead.Orientation___East", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to North.
        /// </summary>
        public static string OBNELIN_Marker_Device_ScanHead_Orientation___North {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.Device.ScanHead.Orientation___North", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to South.
        /// </summary>
        public static string OBNELIN_Marker_Device_ScanHead_Orientation___South {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.Device.ScanHead.Orientation___South", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to West.
        /// </summary>
        public static string OBNELIN_Marker_Device_ScanHead_Orientation___West {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.Device.ScanHead.Orientation___West", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Acceleration time.
        /// </summary>
        public static string OBNELIN_Marker_Device_ScanHead_ScannerProperties___AccelerationTime {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.Device.ScanHead.ScannerProperties___AccelerationTime", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to None.
        /// </summary>
        public static string OBNELIN_Marker_Device_ScanHead_ScannerProperties___None {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.Device.ScanHead.ScannerProperties___None", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to ScanHead format.
        /// </summary>
        public static string OBNELIN_Marker_Device_ScanHead_ScannerProperties___ScanHeadFormat {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.Device.ScanHead.ScannerProperties___ScanHeadFormat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Tracking error.
        /// </summary>
        public static string OBNELIN_Marker_Device_ScanHead_ScannerProperties___TrackingError {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.Device.ScanHead.ScannerProperties___TrackingError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Disabled.
        /// </summary>
        public static string OBNELIN_Marker_Device_StandAloneConfiguration_LaserArmMode___Disabled {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.Device.StandAloneConfiguration+LaserArmMode___Disabled", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Double-Edge (US).
        /// </summary>
        public static string OBNELIN_Marker_Device_StandAloneConfiguration_LaserArmMode___DoubleEdge {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.Device.StandAloneConfiguration+LaserArmMode___DoubleEdge", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Single-Edge (EU).
        /// </summary>
        public static string OBNELIN_Marker_Device_StandAloneConfiguration_LaserArmMode___Enabled {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.Device.StandAloneConfiguration+LaserArmMode___Enabled", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Defines the way the laser gets armed:
        ///Single-Edge for usage in Europe, Asia &amp; Africa.
        ///Double-Edge for usage in America &amp; others.
        ///.
        /// </summary>
        public static string OBNELIN_Marker_Device_StandAloneConfiguration_LaserArmMode___ToolTip_DoubleEdge {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.Device.StandAloneConfiguration+LaserArmMode___ToolTip_DoubleEdge", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to None.
        /// </summary>
        public static string OBNELIN_Marker_Device_TransmitterReceiverType___None {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.Device.TransmitterReceiverType___None", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Receiver.
        /// </summary>
        public static string OBNELIN_Marker_Device_TransmitterReceiverType___Receiver {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.Device.TransmitterReceiverType___Receiver", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Transmitter.
        /// </summary>
        public static string OBNELIN_Marker_Device_TransmitterReceiverType___Transmitter {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.Device.TransmitterReceiverType___Transmitter", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Always.
        /// </summary>
        public static string OBNELIN_Marker_GUI_Common_CenterMode___Always {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.GUI.Common.CenterMode___Always", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to If not in view port.
        /// </summary>
        public static string OBNELIN_Marker_GUI_Common_CenterMode___IfNotInViewport {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.GUI.Common.CenterMode___IfNotInViewport", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Never.
        /// </summary>
        public static string OBNELIN_Marker_GUI_Common_CenterMode___Never {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.GUI.Common.CenterMode___Never", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Auto.
        /// </summary>
        public static string OBNELIN_Marker_GUI_Common_DimensionMode___Auto {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.GUI.Common.DimensionMode___Auto", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 3D.
        /// </summary>
        public static string OBNELIN_Marker_GUI_Common_DimensionMode___TreeD {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.GUI.Common.DimensionMode___TreeD", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 2D.
        /// </summary>
        public static string OBNELIN_Marker_GUI_Common_DimensionMode___TwoD {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.GUI.Common.DimensionMode___TwoD", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Custom.
        /// </summary>
        public static string OBNELIN_Marker_GUI_Common_Interactivity_ConfirmationType___Custom {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.GUI.Common.Interactivity.ConfirmationType___Custom", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Ok cancel.
        /// </summary>
        public static string OBNELIN_Marker_GUI_Common_Interactivity_ConfirmationType___OkCancel {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.GUI.Common.Interactivity.ConfirmationType___OkCancel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Yes no.
        /// </summary>
        public static string OBNELIN_Marker_GUI_Common_Interactivity_ConfirmationType___YesNo {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.GUI.Common.Interactivity.ConfirmationType___YesNo", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Yes no cancel.
        /// </summary>
        public static string OBNELIN_Marker_GUI_Common_Interactivity_ConfirmationType___YesNoCancel {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.GUI.Common.Interactivity.ConfirmationType___YesNoCancel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Default.
        /// </summary>
        public static string OBNELIN_Marker_GUI_Common_LayoutType___Default {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.GUI.Common.LayoutType___Default", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Simplified.
        /// </summary>
        public static string OBNELIN_Marker_GUI_Common_LayoutType___Simplified {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.GUI.Common.LayoutType___Simplified", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Absolute.
        /// </summary>
        public static string OBNELIN_Marker_GUI_Common_MagnificationUnit___Absolute {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.GUI.Common.MagnificationUnit___Absolute", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Relative.
        /// </summary>
        public static string OBNELIN_Marker_GUI_Common_MagnificationUnit___Relative {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.GUI.Common.MagnificationUnit___Relative", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Abort.
        /// </summary>
        public static string OBNELIN_Marker_GUI_Common_MonitoringAction___Abort {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.GUI.Common.MonitoringAction___Abort", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Disabled.
        /// </summary>
        public static string OBNELIN_Marker_GUI_Common_MonitoringAction___Disabled {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.GUI.Common.MonitoringAction___Disabled", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Notification.
        /// </summary>
        public static string OBNELIN_Marker_GUI_Common_MonitoringAction___Notification {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.GUI.Common.MonitoringAction___Notification", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This will display a warning dialog each time the monitored value exceeds the defined limit.
        ///If there are no defined limits, the default value is used as a threshold.
        ///.
        /// </summary>
        public static string OBNELIN_Marker_GUI_Common_MonitoringAction___ToolTip_Notification {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.GUI.Common.MonitoringAction___ToolTip_Notification", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Warning.
        /// </summary>
        public static string OBNELIN_Marker_GUI_Common_MonitoringAction___Warning {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.GUI.Common.MonitoringAction___Warning", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to %.
        /// </summary>
        public static string OBNELIN_Marker_GUI_Common_PowerUnit___Percent {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.GUI.Common.PowerUnit___Percent", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Watts.
        /// </summary>
        public static string OBNELIN_Marker_GUI_Common_PowerUnit___Watts {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.GUI.Common.PowerUnit___Watts", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to On execution begin.
        /// </summary>
        public static string OBNELIN_Marker_GUI_Common_ResetMode___Execution {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.GUI.Common.ResetMode___Execution", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Never.
        /// </summary>
        public static string OBNELIN_Marker_GUI_Common_ResetMode___Never {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.GUI.Common.ResetMode___Never", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to On program startup.
        /// </summary>
        public static string OBNELIN_Marker_GUI_Common_ResetMode___Startup {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.GUI.Common.ResetMode___Startup", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to mm/s.
        /// </summary>
        public static string OBNELIN_Marker_GUI_Common_SpeedUnit___mmps {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.GUI.Common.SpeedUnit___mmps", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to m/s.
        /// </summary>
        public static string OBNELIN_Marker_GUI_Common_SpeedUnit___mps {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.GUI.Common.SpeedUnit___mps", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error.
        /// </summary>
        public static string OBNELIN_Marker_GUI_Common_StatusBarNotification_NotificationType___Error {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.GUI.Common.StatusBarNotification+NotificationType___Error", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Message.
        /// </summary>
        public static string OBNELIN_Marker_GUI_Common_StatusBarNotification_NotificationType___Message {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.GUI.Common.StatusBarNotification+NotificationType___Message", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Process done.
        /// </summary>
        public static string OBNELIN_Marker_GUI_Common_StatusBarNotification_NotificationType___ProcessDone {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.GUI.Common.StatusBarNotification+NotificationType___ProcessDone", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Warning.
        /// </summary>
        public static string OBNELIN_Marker_GUI_Common_StatusBarNotification_NotificationType___Warning {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.GUI.Common.StatusBarNotification+NotificationType___Warning", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to All items.
        /// </summary>
        public static string OBNELIN_Marker_GUI_Common_ZoomMode___AllItems {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.GUI.Common.ZoomMode___AllItems", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to In.
        /// </summary>
        public static string OBNELIN_Marker_GUI_Common_ZoomMode___In {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.GUI.Common.ZoomMode___In", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Out.
        /// </summary>
        public static string OBNELIN_Marker_GUI_Common_ZoomMode___Out {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.GUI.Common.ZoomMode___Out", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Hierarchy selection.
        /// </summary>
        public static string OBNELIN_Marker_GUI_Common_ZoomMode___Selected {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.GUI.Common.ZoomMode___Selected", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Selection.
        /// </summary>
        public static string OBNELIN_Marker_GUI_Common_ZoomMode___Selection {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.GUI.Common.ZoomMode___Selection", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Workspace.
        /// </summary>
        public static string OBNELIN_Marker_GUI_Common_ZoomMode___Workspace {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.GUI.Common.ZoomMode___Workspace", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Bottom center.
        /// </summary>
        public static string OBNELIN_Marker_GUI_Main_Views_WorkspaceConfigurationViewModel_Alignment___BottomCenter {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.GUI.Main.Views.WorkspaceConfigurationViewModel+Alignment___BottomCenter", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Bottom left.
        /// </summary>
        public static string OBNELIN_Marker_GUI_Main_Views_WorkspaceConfigurationViewModel_Alignment___BottomLeft {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.GUI.Main.Views.WorkspaceConfigurationViewModel+Alignment___BottomLeft", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Bottom right.
        /// </summary>
        public static string OBNELIN_Marker_GUI_Main_Views_WorkspaceConfigurationViewModel_Alignment___BottomRight {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.GUI.Main.Views.WorkspaceConfigurationViewModel+Alignment___BottomRight", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Middle center.
        /// </summary>
        public static string OBNELIN_Marker_GUI_Main_Views_WorkspaceConfigurationViewModel_Alignment___MiddleCenter {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.GUI.Main.Views.WorkspaceConfigurationViewModel+Alignment___MiddleCenter", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Middle left.
        /// </summary>
        public static string OBNELIN_Marker_GUI_Main_Views_WorkspaceConfigurationViewModel_Alignment___MiddleLeft {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.GUI.Main.Views.WorkspaceConfigurationViewModel+Alignment___MiddleLeft", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Middle right.
        /// </summary>
        public static string OBNELIN_Marker_GUI_Main_Views_WorkspaceConfigurationViewModel_Alignment___MiddleRight {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.GUI.Main.Views.WorkspaceConfigurationViewModel+Alignment___MiddleRight", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Top center.
        /// </summary>
        public static string OBNELIN_Marker_GUI_Main_Views_WorkspaceConfigurationViewModel_Alignment___TopCenter {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.GUI.Main.Views.WorkspaceConfigurationViewModel+Alignment___TopCenter", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Top left.
        /// </summary>
        public static string OBNELIN_Marker_GUI_Main_Views_WorkspaceConfigurationViewModel_Alignment___TopLeft {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.GUI.Main.Views.WorkspaceConfigurationViewModel+Alignment___TopLeft", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Top right.
        /// </summary>
        public static string OBNELIN_Marker_GUI_Main_Views_WorkspaceConfigurationViewModel_Alignment___TopRight {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.GUI.Main.Views.WorkspaceConfigurationViewModel+Alignment___TopRight", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Job element.
        /// </summary>
        public static string OBNELIN_Marker_GUI_Plugin_Views_MoveThumbScope___JobElement {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.GUI.Plugin.Views.MoveThumbScope___JobElement", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Layer.
        /// </summary>
        public static string OBNELIN_Marker_GUI_Plugin_Views_MoveThumbScope___Layer {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.GUI.Plugin.Views.MoveThumbScope___Layer", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Path.
        /// </summary>
        public static string OBNELIN_Marker_GUI_Plugin_Views_MoveThumbScope___Path {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.GUI.Plugin.Views.MoveThumbScope___Path", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Selection.
        /// </summary>
        public static string OBNELIN_Marker_GUI_Plugin_Views_MoveThumbScope___Selection {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.GUI.Plugin.Views.MoveThumbScope___Selection", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Base.
        /// </summary>
        public static string OBNELIN_Marker_GUI_Plugin_Views_PenSetCopyTarget___Base {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.GUI.Plugin.Views.PenSetCopyTarget___Base", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Default.
        /// </summary>
        public static string OBNELIN_Marker_GUI_Plugin_Views_PenSetCopyTarget___Default {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.GUI.Plugin.Views.PenSetCopyTarget___Default", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to System.
        /// </summary>
        public static string OBNELIN_Marker_GUI_Plugin_Views_PenSetCopyTarget___System {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.GUI.Plugin.Views.PenSetCopyTarget___System", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to User.
        /// </summary>
        public static string OBNELIN_Marker_GUI_Plugin_Views_PenSetCopyTarget___User {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.GUI.Plugin.Views.PenSetCopyTarget___User", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to &lt;p&gt;Due to changed parameters, it is recommended to restart the program.&lt;/p&gt;
        ///										&lt;p&gt;Save the current stand-alone configuration to MARK-IT® Designer (.pcf) file and restart MARK-IT® Designer by clicking &quot;Save &amp;amp; Restart&quot;.&lt;/p&gt;
        ///										&lt;p style=&quot;color:red&quot;&gt;All changes which were possibly not saved yet, will be lost.&lt;/p&gt;.
        /// </summary>
        public static string OBNELIN_Marker_GUI_Plugin_Views_StandAloneMagerWarningView_StandAloneMagerWarningResult___Abort {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.GUI.Plugin.Views.StandAloneMagerWarningView+StandAloneMagerWarningResult___Abo" +
                        "rt", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to &lt;p&gt;Due to changed parameters, it is recommended to restart the program.&lt;/p&gt;
        ///										&lt;p&gt;Save the current stand-alone configuration to MARK-IT® Designer (.pcf) file, restart MARK-IT® Designer by clicking &quot;Save &amp;amp; Restart&quot; and keep the stand-alone mode enabled.&lt;/p&gt;
        ///										&lt;p style=&quot;color:red&quot;&gt;All changes which might be saved, will be lost.&lt;/p&gt;.
        /// </summary>
        public static string OBNELIN_Marker_GUI_Plugin_Views_StandAloneMagerWarningView_StandAloneMagerWarningResult___Cancel {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.GUI.Plugin.Views.StandAloneMagerWarningView+StandAloneMagerWarningResult___Can" +
                        "cel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to &lt;p&gt;Due to changed parameters, it is recommended to restart the program.&lt;/p&gt;
        ///										&lt;p&gt;Save the current stand-alone configuration to MARK-IT® Designer (.pcf) file and restart MARK-IT® Designer by clicking &quot;Save &amp;amp; Restart&quot;.&lt;/p&gt;.
        /// </summary>
        public static string OBNELIN_Marker_GUI_Plugin_Views_StandAloneMagerWarningView_StandAloneMagerWarningResult___Restart {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.GUI.Plugin.Views.StandAloneMagerWarningView+StandAloneMagerWarningResult___Res" +
                        "tart", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to &gt;Save &amp;amp; Restart.
        /// </summary>
        public static string OBNELIN_Marker_GUI_Plugin_Views_StandAloneMagerWarningView_StandAloneMagerWarningResult___Save {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.GUI.Plugin.Views.StandAloneMagerWarningView+StandAloneMagerWarningResult___Sav" +
                        "e", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Center.
        /// </summary>
        public static string OBNELIN_Marker_GUI_Renderer2D_HorizontalAlignmentType___Center {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.GUI.Renderer2D.HorizontalAlignmentType___Center", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Left.
        /// </summary>
        public static string OBNELIN_Marker_GUI_Renderer2D_HorizontalAlignmentType___Left {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.GUI.Renderer2D.HorizontalAlignmentType___Left", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to None.
        /// </summary>
        public static string OBNELIN_Marker_GUI_Renderer2D_HorizontalAlignmentType___None {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.GUI.Renderer2D.HorizontalAlignmentType___None", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Right.
        /// </summary>
        public static string OBNELIN_Marker_GUI_Renderer2D_HorizontalAlignmentType___Right {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.GUI.Renderer2D.HorizontalAlignmentType___Right", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Bottom.
        /// </summary>
        public static string OBNELIN_Marker_GUI_Renderer2D_VerticalAlignmentType___Bottom {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.GUI.Renderer2D.VerticalAlignmentType___Bottom", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Middle.
        /// </summary>
        public static string OBNELIN_Marker_GUI_Renderer2D_VerticalAlignmentType___Middle {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.GUI.Renderer2D.VerticalAlignmentType___Middle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to None.
        /// </summary>
        public static string OBNELIN_Marker_GUI_Renderer2D_VerticalAlignmentType___None {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.GUI.Renderer2D.VerticalAlignmentType___None", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Top.
        /// </summary>
        public static string OBNELIN_Marker_GUI_Renderer2D_VerticalAlignmentType___Top {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.GUI.Renderer2D.VerticalAlignmentType___Top", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enable mark on-the-fly.
        /// </summary>
        public static string OBNELIN_Marker_Job_Executor_JobElementExecutor_ExecutorOptions___EnableMarkOnTheFly {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.Job.Executor.JobElementExecutor.ExecutorOptions___EnableMarkOnTheFly", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Execute.
        /// </summary>
        public static string OBNELIN_Marker_Job_Executor_JobElementExecutor_ExecutorOptions___Execute {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.Job.Executor.JobElementExecutor.ExecutorOptions___Execute", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to None.
        /// </summary>
        public static string OBNELIN_Marker_Job_Executor_JobElementExecutor_ExecutorOptions___None {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.Job.Executor.JobElementExecutor.ExecutorOptions___None", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Prepare.
        /// </summary>
        public static string OBNELIN_Marker_Job_Executor_JobElementExecutor_ExecutorOptions___Prepare {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.Job.Executor.JobElementExecutor.ExecutorOptions___Prepare", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Rebuild.
        /// </summary>
        public static string OBNELIN_Marker_Job_Executor_JobElementExecutor_ExecutorOptions___Rebuild {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.Job.Executor.JobElementExecutor.ExecutorOptions___Rebuild", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Set.
        /// </summary>
        public static string OBNELIN_Marker_Job_Executor_JobElementExecutor_ExecutorOptions___Set {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.Job.Executor.JobElementExecutor.ExecutorOptions___Set", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Stream.
        /// </summary>
        public static string OBNELIN_Marker_Job_Executor_JobElementExecutor_ExecutorOptions___Stream {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.Job.Executor.JobElementExecutor.ExecutorOptions___Stream", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Content.
        /// </summary>
        public static string OBNELIN_Marker_Job_Executor_JobElementExecutor_RepeatMode___Content {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.Job.Executor.JobElementExecutor.RepeatMode___Content", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Natively.
        /// </summary>
        public static string OBNELIN_Marker_Job_Executor_JobElementExecutor_RepeatMode___Natively {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.Job.Executor.JobElementExecutor.RepeatMode___Natively", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Trigger.
        /// </summary>
        public static string OBNELIN_Marker_Job_Executor_JobElementExecutor_RepeatMode___Trigger {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.Job.Executor.JobElementExecutor.RepeatMode___Trigger", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Content done.
        /// </summary>
        public static string OBNELIN_Marker_Job_Executor_JobElementExecutor_WaitType___ContentDone {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.Job.Executor.JobElementExecutor.WaitType___ContentDone", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Execution appended.
        /// </summary>
        public static string OBNELIN_Marker_Job_Executor_JobElementExecutor_WaitType___ExecutionAppended {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.Job.Executor.JobElementExecutor.WaitType___ExecutionAppended", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Execution finished.
        /// </summary>
        public static string OBNELIN_Marker_Job_Executor_JobElementExecutor_WaitType___ExecutionFinished {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.Job.Executor.JobElementExecutor.WaitType___ExecutionFinished", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Execution started.
        /// </summary>
        public static string OBNELIN_Marker_Job_Executor_JobElementExecutor_WaitType___ExecutionStarted {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.Job.Executor.JobElementExecutor.WaitType___ExecutionStarted", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Executor acquired.
        /// </summary>
        public static string OBNELIN_Marker_Job_Executor_JobElementExecutor_WaitType___ExecutorAcquired {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.Job.Executor.JobElementExecutor.WaitType___ExecutorAcquired", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to List acquired.
        /// </summary>
        public static string OBNELIN_Marker_Job_Executor_JobElementExecutor_WaitType___ListAcquired {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.Job.Executor.JobElementExecutor.WaitType___ListAcquired", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to None.
        /// </summary>
        public static string OBNELIN_Marker_Job_Executor_JobElementExecutor_WaitType___None {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.Job.Executor.JobElementExecutor.WaitType___None", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Black.
        /// </summary>
        public static string OBNELIN_Marker_Job_Executor_ListType___Black {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.Job.Executor.ListType___Black", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to None.
        /// </summary>
        public static string OBNELIN_Marker_Job_Executor_ListType___None {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.Job.Executor.ListType___None", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to White.
        /// </summary>
        public static string OBNELIN_Marker_Job_Executor_ListType___White {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.Job.Executor.ListType___White", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Static.
        /// </summary>
        public static string OBNELIN_Marker_Job_Executor_PoolType___Static {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.Job.Executor.PoolType___Static", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Stream.
        /// </summary>
        public static string OBNELIN_Marker_Job_Executor_PoolType___Stream {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.Job.Executor.PoolType___Stream", resourceCulture);
            }
        }
    }
}
