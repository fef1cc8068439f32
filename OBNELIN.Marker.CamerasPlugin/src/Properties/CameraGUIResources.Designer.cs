namespace OBNELIN.Marker.CamerasPlugin.Properties {
    using System;
    
    
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    // Diese Klasse wurde von StronglyTypedResourceBuilder automatisch generiert
    // -Klasse über ein Tool wie ResGen oder Visual Studio automatisch generiert.
    // Um einen Member hinzuzufügen oder zu entfernen, bearbeiten Sie die .ResX-Datei und führen Sie dann ResGen
    // mit der /str-Option erneut aus, oder Sie erstellen Ihr VS-Projekt neu.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class CameraGUIResources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal CameraGUIResources() {
        }
        
        /// <summary>
        ///   Gibt die zwischengespeicherte ResourceManager-Instanz zurück, die von dieser Klasse verwendet wird.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("OBNELIN.Marker.CamerasPlugin.Properties.CameraGUIResources", typeof(CameraGUIResources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Überschreibt die CurrentUICulture-Eigenschaft des aktuellen Threads für alle
        ///   Ressourcenzuordnungen, die diese stark typisierte Ressourcenklasse verwenden.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string AbortTooltip {
            get {
                return ResourceManager.GetString("AbortTooltip", resourceCulture);
            }
        }
        
        public static string AddScanHeadTooltip {
            get {
                return ResourceManager.GetString("AddScanHeadTooltip", resourceCulture);
            }
        }
        
        public static string AutoCalibrate {
            get {
                return ResourceManager.GetString("AutoCalibrate", resourceCulture);
            }
        }
        
        public static string AutoCalibrateTooltip {
            get {
                return ResourceManager.GetString("AutoCalibrateTooltip", resourceCulture);
            }
        }
        
        public static string AutoConnectTooltip {
            get {
                return ResourceManager.GetString("AutoConnectTooltip", resourceCulture);
            }
        }
        
        public static string AutoGain {
            get {
                return ResourceManager.GetString("AutoGain", resourceCulture);
            }
        }
        
        public static string AutoGainTooltip {
            get {
                return ResourceManager.GetString("AutoGainTooltip", resourceCulture);
            }
        }
        
        public static string Average {
            get {
                return ResourceManager.GetString("Average", resourceCulture);
            }
        }
        
        public static string BackwardShift {
            get {
                return ResourceManager.GetString("BackwardShift", resourceCulture);
            }
        }
        
        public static string BottomLeft {
            get {
                return ResourceManager.GetString("BottomLeft", resourceCulture);
            }
        }
        
        public static string BottomMiddle {
            get {
                return ResourceManager.GetString("BottomMiddle", resourceCulture);
            }
        }
        
        public static string BottomRight {
            get {
                return ResourceManager.GetString("BottomRight", resourceCulture);
            }
        }
        
        public static string Brightness {
            get {
                return ResourceManager.GetString("Brightness", resourceCulture);
            }
        }
        
        public static string BusBar {
            get {
                return ResourceManager.GetString("BusBar", resourceCulture);
            }
        }
        
        public static string CalibrationDeletedWarning {
            get {
                return ResourceManager.GetString("CalibrationDeletedWarning", resourceCulture);
            }
        }
        
        public static string CalibrationJobPen {
            get {
                return ResourceManager.GetString("CalibrationJobPen", resourceCulture);
            }
        }
        
        public static string CalibrationJobPenTooltip {
            get {
                return ResourceManager.GetString("CalibrationJobPenTooltip", resourceCulture);
            }
        }
        
        public static string CalibrationMode {
            get {
                return ResourceManager.GetString("CalibrationMode", resourceCulture);
            }
        }
        
        public static string CalibrationModeAuto {
            get {
                return ResourceManager.GetString("CalibrationModeAuto", resourceCulture);
            }
        }
        
        public static string CalibrationModeAutoTooltip {
            get {
                return ResourceManager.GetString("CalibrationModeAutoTooltip", resourceCulture);
            }
        }
        
        public static string CalibrationModeManual {
            get {
                return ResourceManager.GetString("CalibrationModeManual", resourceCulture);
            }
        }
        
        public static string CalibrationModeManualTooltip {
            get {
                return ResourceManager.GetString("CalibrationModeManualTooltip", resourceCulture);
            }
        }
        
        public static string CalibrationModeTooltip {
            get {
                return ResourceManager.GetString("CalibrationModeTooltip", resourceCulture);
            }
        }
        
        public static string CalibrationPanelHint {
            get {
                return ResourceManager.GetString("CalibrationPanelHint", resourceCulture);
            }
        }
        
        public static string Camera {
            get {
                return ResourceManager.GetString("Camera", resourceCulture);
            }
        }
        
        public static string CameraInfo {
            get {
                return ResourceManager.GetString("CameraInfo", resourceCulture);
            }
        }
        
        public static string CameraTooltip {
            get {
                return ResourceManager.GetString("CameraTooltip", resourceCulture);
            }
        }
        
        public static string CenterCalibration {
            get {
                return ResourceManager.GetString("CenterCalibration", resourceCulture);
            }
        }
        
        public static string ClickAndTeachCalibration {
            get {
                return ResourceManager.GetString("ClickAndTeachCalibration", resourceCulture);
            }
        }
        
        public static string ClickAndTeachLoadCalibrationData {
            get {
                return ResourceManager.GetString("ClickAndTeachLoadCalibrationData", resourceCulture);
            }
        }
        
        public static string ClickAndTeachSaveCalibrationData {
            get {
                return ResourceManager.GetString("ClickAndTeachSaveCalibrationData", resourceCulture);
            }
        }
        
        public static string Columns {
            get {
                return ResourceManager.GetString("Columns", resourceCulture);
            }
        }
        
        public static string CombinePixels {
            get {
                return ResourceManager.GetString("CombinePixels", resourceCulture);
            }
        }
        
        public static string CombinePixelsTooltip {
            get {
                return ResourceManager.GetString("CombinePixelsTooltip", resourceCulture);
            }
        }
        
        public static string ConnectionID {
            get {
                return ResourceManager.GetString("ConnectionID", resourceCulture);
            }
        }
        
        public static string ConnectTooltip {
            get {
                return ResourceManager.GetString("ConnectTooltip", resourceCulture);
            }
        }
        
        public static string CreateCalibrationJob {
            get {
                return ResourceManager.GetString("CreateCalibrationJob", resourceCulture);
            }
        }
        
        public static string CreateCalibrationJob2 {
            get {
                return ResourceManager.GetString("CreateCalibrationJob2", resourceCulture);
            }
        }
        
        public static string CreateCalibrationJobTooltip {
            get {
                return ResourceManager.GetString("CreateCalibrationJobTooltip", resourceCulture);
            }
        }
        
        public static string CrossPositions {
            get {
                return ResourceManager.GetString("CrossPositions", resourceCulture);
            }
        }
        
        public static string CrossPositionsTooltip {
            get {
                return ResourceManager.GetString("CrossPositionsTooltip", resourceCulture);
            }
        }
        
        public static string Degree0 {
            get {
                return ResourceManager.GetString("Degree0", resourceCulture);
            }
        }
        
        public static string Degree180 {
            get {
                return ResourceManager.GetString("Degree180", resourceCulture);
            }
        }
        
        public static string Degree270 {
            get {
                return ResourceManager.GetString("Degree270", resourceCulture);
            }
        }
        
        public static string Degree90 {
            get {
                return ResourceManager.GetString("Degree90", resourceCulture);
            }
        }
        
        public static string DistortionCorrection {
            get {
                return ResourceManager.GetString("DistortionCorrection", resourceCulture);
            }
        }
        
        public static string DownscaleFactor {
            get {
                return ResourceManager.GetString("DownscaleFactor", resourceCulture);
            }
        }
        
        public static string DownscaleFactorTooltip {
            get {
                return ResourceManager.GetString("DownscaleFactorTooltip", resourceCulture);
            }
        }
        
        public static string EditScanHeadTooltip {
            get {
                return ResourceManager.GetString("EditScanHeadTooltip", resourceCulture);
            }
        }
        
        public static string ExposureTime {
            get {
                return ResourceManager.GetString("ExposureTime", resourceCulture);
            }
        }
        
        public static string ExposureTimeTooltip {
            get {
                return ResourceManager.GetString("ExposureTimeTooltip", resourceCulture);
            }
        }
        
        public static string FieldOfPixel {
            get {
                return ResourceManager.GetString("FieldOfPixel", resourceCulture);
            }
        }
        
        public static string FieldOfPixelTooltip {
            get {
                return ResourceManager.GetString("FieldOfPixelTooltip", resourceCulture);
            }
        }
        
        public static string FieldOfView {
            get {
                return ResourceManager.GetString("FieldOfView", resourceCulture);
            }
        }
        
        public static string FieldOfViewTooltip {
            get {
                return ResourceManager.GetString("FieldOfViewTooltip", resourceCulture);
            }
        }
        
        public static string FinishCenterCalibrationTooltip {
            get {
                return ResourceManager.GetString("FinishCenterCalibrationTooltip", resourceCulture);
            }
        }
        
        public static string FinishRectificationCalibrationTooltip {
            get {
                return ResourceManager.GetString("FinishRectificationCalibrationTooltip", resourceCulture);
            }
        }
        
        public static string FinishResolutionCalibrationTooltip {
            get {
                return ResourceManager.GetString("FinishResolutionCalibrationTooltip", resourceCulture);
            }
        }
        
        public static string FinishTooltip {
            get {
                return ResourceManager.GetString("FinishTooltip", resourceCulture);
            }
        }
        
        public static string FinishWavelengthCalibrationTooltip {
            get {
                return ResourceManager.GetString("FinishWavelengthCalibrationTooltip", resourceCulture);
            }
        }
        
        public static string FlipHorizontal {
            get {
                return ResourceManager.GetString("FlipHorizontal", resourceCulture);
            }
        }
        
        public static string FlipHorizontalTooltip {
            get {
                return ResourceManager.GetString("FlipHorizontalTooltip", resourceCulture);
            }
        }
        
        public static string FocusCalibration {
            get {
                return ResourceManager.GetString("FocusCalibration", resourceCulture);
            }
        }
        
        public static string FocusLevel {
            get {
                return ResourceManager.GetString("FocusLevel", resourceCulture);
            }
        }
        
        public static string FocusLevelAddTooltip {
            get {
                return ResourceManager.GetString("FocusLevelAddTooltip", resourceCulture);
            }
        }
        
        public static string FocusLevelCalibration {
            get {
                return ResourceManager.GetString("FocusLevelCalibration", resourceCulture);
            }
        }
        
        public static string FocusLevelCalibrationTooltip {
            get {
                return ResourceManager.GetString("FocusLevelCalibrationTooltip", resourceCulture);
            }
        }
        
        public static string FocusLevelDeleteTooltip {
            get {
                return ResourceManager.GetString("FocusLevelDeleteTooltip", resourceCulture);
            }
        }
        
        public static string FocusLevelNew {
            get {
                return ResourceManager.GetString("FocusLevelNew", resourceCulture);
            }
        }
        
        public static string FocusLevelNewTooltip {
            get {
                return ResourceManager.GetString("FocusLevelNewTooltip", resourceCulture);
            }
        }
        
        public static string ForwardShift {
            get {
                return ResourceManager.GetString("ForwardShift", resourceCulture);
            }
        }
        
        public static string FullSizeFieldOfView {
            get {
                return ResourceManager.GetString("FullSizeFieldOfView", resourceCulture);
            }
        }
        
        public static string FullSizeFieldOfViewTooltip {
            get {
                return ResourceManager.GetString("FullSizeFieldOfViewTooltip", resourceCulture);
            }
        }
        
        public static string Gain {
            get {
                return ResourceManager.GetString("Gain", resourceCulture);
            }
        }
        
        public static string GainTooltip {
            get {
                return ResourceManager.GetString("GainTooltip", resourceCulture);
            }
        }
        
        public static string General {
            get {
                return ResourceManager.GetString("General", resourceCulture);
            }
        }
        
        public static string ImageSize {
            get {
                return ResourceManager.GetString("ImageSize", resourceCulture);
            }
        }
        
        public static string ImageSizeTooltip {
            get {
                return ResourceManager.GetString("ImageSizeTooltip", resourceCulture);
            }
        }
        
        public static string LensMounted {
            get {
                return ResourceManager.GetString("LensMounted", resourceCulture);
            }
        }
        
        public static string LensMountedTooltip {
            get {
                return ResourceManager.GetString("LensMountedTooltip", resourceCulture);
            }
        }
        
        public static string Load {
            get {
                return ResourceManager.GetString("Load", resourceCulture);
            }
        }
        
        public static string LoadTooltip {
            get {
                return ResourceManager.GetString("LoadTooltip", resourceCulture);
            }
        }
        
        public static string MagnifyerTooltip {
            get {
                return ResourceManager.GetString("MagnifyerTooltip", resourceCulture);
            }
        }
        
        public static string Margin {
            get {
                return ResourceManager.GetString("Margin", resourceCulture);
            }
        }
        
        public static string Middle {
            get {
                return ResourceManager.GetString("Middle", resourceCulture);
            }
        }
        
        public static string MiddleLeft {
            get {
                return ResourceManager.GetString("MiddleLeft", resourceCulture);
            }
        }
        
        public static string MiddleMiddle {
            get {
                return ResourceManager.GetString("MiddleMiddle", resourceCulture);
            }
        }
        
        public static string MiddleRight {
            get {
                return ResourceManager.GetString("MiddleRight", resourceCulture);
            }
        }
        
        public static string ModelName {
            get {
                return ResourceManager.GetString("ModelName", resourceCulture);
            }
        }
        
        public static string Offset {
            get {
                return ResourceManager.GetString("Offset", resourceCulture);
            }
        }
        
        public static string OffsetTooltip {
            get {
                return ResourceManager.GetString("OffsetTooltip", resourceCulture);
            }
        }
        
        public static string Pattern {
            get {
                return ResourceManager.GetString("Pattern", resourceCulture);
            }
        }
        
        public static string PatternHint {
            get {
                return ResourceManager.GetString("PatternHint", resourceCulture);
            }
        }
        
        public static string RectanglesLowerRightCorner {
            get {
                return ResourceManager.GetString("RectanglesLowerRightCorner", resourceCulture);
            }
        }
        
        public static string RectanglesLowerRightCornerTooltip {
            get {
                return ResourceManager.GetString("RectanglesLowerRightCornerTooltip", resourceCulture);
            }
        }
        
        public static string RectanglesUpperLeftCorner {
            get {
                return ResourceManager.GetString("RectanglesUpperLeftCorner", resourceCulture);
            }
        }
        
        public static string RectanglesUpperLeftCornerTooltip {
            get {
                return ResourceManager.GetString("RectanglesUpperLeftCornerTooltip", resourceCulture);
            }
        }
        
        public static string RectificationCropFactor {
            get {
                return ResourceManager.GetString("RectificationCropFactor", resourceCulture);
            }
        }
        
        public static string RectificationCropFactorTooltip {
            get {
                return ResourceManager.GetString("RectificationCropFactorTooltip", resourceCulture);
            }
        }
        
        public static string RemoveScanHeadTooltip {
            get {
                return ResourceManager.GetString("RemoveScanHeadTooltip", resourceCulture);
            }
        }
        
        public static string ResetImageSizeTooltip {
            get {
                return ResourceManager.GetString("ResetImageSizeTooltip", resourceCulture);
            }
        }
        
        public static string ResolutionCalibration {
            get {
                return ResourceManager.GetString("ResolutionCalibration", resourceCulture);
            }
        }
        
        public static string Rows {
            get {
                return ResourceManager.GetString("Rows", resourceCulture);
            }
        }
        
        public static string Save {
            get {
                return ResourceManager.GetString("Save", resourceCulture);
            }
        }
        
        public static string SaveTooltip {
            get {
                return ResourceManager.GetString("SaveTooltip", resourceCulture);
            }
        }
        
        public static string ScanHead {
            get {
                return ResourceManager.GetString("ScanHead", resourceCulture);
            }
        }
        
        public static string ScanHeadTooltip {
            get {
                return ResourceManager.GetString("ScanHeadTooltip", resourceCulture);
            }
        }
        
        public static string SensorAxisOffset {
            get {
                return ResourceManager.GetString("SensorAxisOffset", resourceCulture);
            }
        }
        
        public static string SensorAxisOffsetTooltip {
            get {
                return ResourceManager.GetString("SensorAxisOffsetTooltip", resourceCulture);
            }
        }
        
        public static string SerialNumber {
            get {
                return ResourceManager.GetString("SerialNumber", resourceCulture);
            }
        }
        
        public static string Settings {
            get {
                return ResourceManager.GetString("Settings", resourceCulture);
            }
        }
        
        public static string Setup {
            get {
                return ResourceManager.GetString("Setup", resourceCulture);
            }
        }
        
        public static string Show {
            get {
                return ResourceManager.GetString("Show", resourceCulture);
            }
        }
        
        public static string ShowCenterTile {
            get {
                return ResourceManager.GetString("ShowCenterTile", resourceCulture);
            }
        }
        
        public static string ShowCenterTileTooltip {
            get {
                return ResourceManager.GetString("ShowCenterTileTooltip", resourceCulture);
            }
        }
        
        public static string ShowTooltip {
            get {
                return ResourceManager.GetString("ShowTooltip", resourceCulture);
            }
        }
        
        public static string SourceImageRotation {
            get {
                return ResourceManager.GetString("SourceImageRotation", resourceCulture);
            }
        }
        
        public static string SourceImageRotationTooltip {
            get {
                return ResourceManager.GetString("SourceImageRotationTooltip", resourceCulture);
            }
        }
        
        public static string StandardMeasure {
            get {
                return ResourceManager.GetString("StandardMeasure", resourceCulture);
            }
        }
        
        public static string StandardMeasureTooltip {
            get {
                return ResourceManager.GetString("StandardMeasureTooltip", resourceCulture);
            }
        }
        
        public static string StartCalibration {
            get {
                return ResourceManager.GetString("StartCalibration", resourceCulture);
            }
        }
        
        public static string StartCalibrationTooltip {
            get {
                return ResourceManager.GetString("StartCalibrationTooltip", resourceCulture);
            }
        }
        
        public static string StartCenterCalibrationTooltip {
            get {
                return ResourceManager.GetString("StartCenterCalibrationTooltip", resourceCulture);
            }
        }
        
        public static string StartRectificationCalibrationTooltip {
            get {
                return ResourceManager.GetString("StartRectificationCalibrationTooltip", resourceCulture);
            }
        }
        
        public static string StartResolutionCalibrationTooltip {
            get {
                return ResourceManager.GetString("StartResolutionCalibrationTooltip", resourceCulture);
            }
        }
        
        public static string StartWavelengthCalibrationTooltip {
            get {
                return ResourceManager.GetString("StartWavelengthCalibrationTooltip", resourceCulture);
            }
        }
        
        public static string Sum {
            get {
                return ResourceManager.GetString("Sum", resourceCulture);
            }
        }
        
        public static string TakeImageAutomationFileDialogTitle {
            get {
                return ResourceManager.GetString("TakeImageAutomationFileDialogTitle", resourceCulture);
            }
        }
        
        public static string TilePosition {
            get {
                return ResourceManager.GetString("TilePosition", resourceCulture);
            }
        }
        
        public static string TilePositionTooltip {
            get {
                return ResourceManager.GetString("TilePositionTooltip", resourceCulture);
            }
        }
        
        public static string TopLeft {
            get {
                return ResourceManager.GetString("TopLeft", resourceCulture);
            }
        }
        
        public static string TopMiddle {
            get {
                return ResourceManager.GetString("TopMiddle", resourceCulture);
            }
        }
        
        public static string TopRight {
            get {
                return ResourceManager.GetString("TopRight", resourceCulture);
            }
        }
        
        public static string TotalLines {
            get {
                return ResourceManager.GetString("TotalLines", resourceCulture);
            }
        }
        
        public static string VendorName {
            get {
                return ResourceManager.GetString("VendorName", resourceCulture);
            }
        }
        
        public static string Version {
            get {
                return ResourceManager.GetString("Version", resourceCulture);
            }
        }
        
        public static string Wafer {
            get {
                return ResourceManager.GetString("Wafer", resourceCulture);
            }
        }
        
        public static string Warning {
            get {
                return ResourceManager.GetString("Warning", resourceCulture);
            }
        }
        
        public static string WaveLenghtScaleFactorTooltip {
            get {
                return ResourceManager.GetString("WaveLenghtScaleFactorTooltip", resourceCulture);
            }
        }
        
        public static string WaveLengthCalibration {
            get {
                return ResourceManager.GetString("WaveLengthCalibration", resourceCulture);
            }
        }
        
        public static string WaveLengthScaleFactor {
            get {
                return ResourceManager.GetString("WaveLengthScaleFactor", resourceCulture);
            }
        }
    }
}
