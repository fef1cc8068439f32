namespace OBNELIN.Marker.GUI.Common.Properties {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    public partial class GUIResources {
        
        public static string ClickAndTeachMoveScale1Tooltip {
            get {
                return ResourceManager.GetString("ClickAndTeachMoveScale1Tooltip", resourceCulture);
            }
        }
        
        public static string ClickAndTeachMoveScale2MenuItem {
            get {
                return ResourceManager.GetString("ClickAndTeachMoveScale2MenuItem", resourceCulture);
            }
        }
        
        public static string ClickAndTeachMoveScale2Tooltip {
            get {
                return ResourceManager.GetString("ClickAndTeachMoveScale2Tooltip", resourceCulture);
            }
        }
        
        public static string ClickAndTeachMoveTooltip {
            get {
                return ResourceManager.GetString("ClickAndTeachMoveTooltip", resourceCulture);
            }
        }
        
        public static string ClickAndTeachNoScanControllerFound {
            get {
                return ResourceManager.GetString("ClickAndTeachNoScanControllerFound", resourceCulture);
            }
        }
        
        public static string ClickAndTeachNoScanHeadAssigned {
            get {
                return ResourceManager.GetString("ClickAndTeachNoScanHeadAssigned", resourceCulture);
            }
        }
        
        public static string ClickAndTeachPreviewRepeatedly {
            get {
                return ResourceManager.GetString("ClickAndTeachPreviewRepeatedly", resourceCulture);
            }
        }
        
        public static string ClickAndTeachPreviewRepeatedlyTooltip {
            get {
                return ResourceManager.GetString("ClickAndTeachPreviewRepeatedlyTooltip", resourceCulture);
            }
        }
        
        public static string ClickAndTeachPreviewSpeed {
            get {
                return ResourceManager.GetString("ClickAndTeachPreviewSpeed", resourceCulture);
            }
        }
        
        public static string ClickAndTeachPreviewSpeedTooltip {
            get {
                return ResourceManager.GetString("ClickAndTeachPreviewSpeedTooltip", resourceCulture);
            }
        }
        
        public static string ClickAndTeachPreviewTooltip {
            get {
                return ResourceManager.GetString("ClickAndTeachPreviewTooltip", resourceCulture);
            }
        }
        
        public static string ClickAndTeachRectify {
            get {
                return ResourceManager.GetString("ClickAndTeachRectify", resourceCulture);
            }
        }
        
        public static string ClickAndTeachRectifyTooltip {
            get {
                return ResourceManager.GetString("ClickAndTeachRectifyTooltip", resourceCulture);
            }
        }
        
        public static string ClickAndTeachScanControllerNotUsedInJob {
            get {
                return ResourceManager.GetString("ClickAndTeachScanControllerNotUsedInJob", resourceCulture);
            }
        }
        
        public static string ClickAndTeachScanHeadNotAssignedToScanController {
            get {
                return ResourceManager.GetString("ClickAndTeachScanHeadNotAssignedToScanController", resourceCulture);
            }
        }
        
        public static string ClickAndTeachSettingGroupCrosshairs {
            get {
                return ResourceManager.GetString("ClickAndTeachSettingGroupCrosshairs", resourceCulture);
            }
        }
        
        public static string ClickAndTeachSettingGroupLiveView {
            get {
                return ResourceManager.GetString("ClickAndTeachSettingGroupLiveView", resourceCulture);
            }
        }
        
        public static string ClickAndTeachSettingGroupPreview {
            get {
                return ResourceManager.GetString("ClickAndTeachSettingGroupPreview", resourceCulture);
            }
        }
        
        public static string ClickAndTeachSettingGroupTiling {
            get {
                return ResourceManager.GetString("ClickAndTeachSettingGroupTiling", resourceCulture);
            }
        }
        
        public static string ClickAndTeachSettingsDialogTitle {
            get {
                return ResourceManager.GetString("ClickAndTeachSettingsDialogTitle", resourceCulture);
            }
        }
        
        public static string ClickAndTeachSettingsTooltip {
            get {
                return ResourceManager.GetString("ClickAndTeachSettingsTooltip", resourceCulture);
            }
        }
        
        public static string ClickAndTeachTakeImageFilename {
            get {
                return ResourceManager.GetString("ClickAndTeachTakeImageFilename", resourceCulture);
            }
        }
        
        public static string ClickAndTeachTakeImageFolder {
            get {
                return ResourceManager.GetString("ClickAndTeachTakeImageFolder", resourceCulture);
            }
        }
        
        public static string ClickAndTeachTakeImageFormatString {
            get {
                return ResourceManager.GetString("ClickAndTeachTakeImageFormatString", resourceCulture);
            }
        }
        
        public static string ClickAndTeachTakeImageGroupFile {
            get {
                return ResourceManager.GetString("ClickAndTeachTakeImageGroupFile", resourceCulture);
            }
        }
        
        public static string ClickAndTeachTakeImageGroupSettings {
            get {
                return ResourceManager.GetString("ClickAndTeachTakeImageGroupSettings", resourceCulture);
            }
        }
        
        public static string ClickAndTeachTakeImageLabelUsePenColor {
            get {
                return ResourceManager.GetString("ClickAndTeachTakeImageLabelUsePenColor", resourceCulture);
            }
        }
        
        public static string ClickAndTeachTakeImageOutput {
            get {
                return ResourceManager.GetString("ClickAndTeachTakeImageOutput", resourceCulture);
            }
        }
        
        public static string ClickAndTeachTakeImageOverlayAlpha {
            get {
                return ResourceManager.GetString("ClickAndTeachTakeImageOverlayAlpha", resourceCulture);
            }
        }
        
        public static string ClickAndTeachTakeImageOverlayWorkspace {
            get {
                return ResourceManager.GetString("ClickAndTeachTakeImageOverlayWorkspace", resourceCulture);
            }
        }
        
        public static string ClickAndTeachTakeImagePostfixdateformat {
            get {
                return ResourceManager.GetString("ClickAndTeachTakeImagePostfixdateformat", resourceCulture);
            }
        }
        
        public static string ClickAndTeachTakeImageProcessTranformationActive {
            get {
                return ResourceManager.GetString("ClickAndTeachTakeImageProcessTranformationActive", resourceCulture);
            }
        }
        
        public static string ClickAndTeachTakeImageReduceCameraImageSize {
            get {
                return ResourceManager.GetString("ClickAndTeachTakeImageReduceCameraImageSize", resourceCulture);
            }
        }
        
        public static string ClickAndTeachTakeImageRegion {
            get {
                return ResourceManager.GetString("ClickAndTeachTakeImageRegion", resourceCulture);
            }
        }
        
        public static string ClickAndTeachTakeImageRoiCenter2D {
            get {
                return ResourceManager.GetString("ClickAndTeachTakeImageRoiCenter2D", resourceCulture);
            }
        }
        
        public static string ClickAndTeachTakeImageRoiCenter3D {
            get {
                return ResourceManager.GetString("ClickAndTeachTakeImageRoiCenter3D", resourceCulture);
            }
        }
        
        public static string ClickAndTeachTakeImageRoiSize {
            get {
                return ResourceManager.GetString("ClickAndTeachTakeImageRoiSize", resourceCulture);
            }
        }
        
        public static string ClickAndTeachTakeImageRoiTakePicture {
            get {
                return ResourceManager.GetString("ClickAndTeachTakeImageRoiTakePicture", resourceCulture);
            }
        }
        
        public static string ClickAndTeachTakeImageStrokeColor {
            get {
                return ResourceManager.GetString("ClickAndTeachTakeImageStrokeColor", resourceCulture);
            }
        }
        
        public static string ClickAndTeachTakeImageStrokeThickness {
            get {
                return ResourceManager.GetString("ClickAndTeachTakeImageStrokeThickness", resourceCulture);
            }
        }
        
        public static string ClickAndTeachTakeImageTooltip {
            get {
                return ResourceManager.GetString("ClickAndTeachTakeImageTooltip", resourceCulture);
            }
        }
        
        public static string ClickAndTeachTitle {
            get {
                return ResourceManager.GetString("ClickAndTeachTitle", resourceCulture);
            }
        }
        
        public static string ClickAndTeachTransformMenuItem {
            get {
                return ResourceManager.GetString("ClickAndTeachTransformMenuItem", resourceCulture);
            }
        }
        
        public static string ClickAndTeachWorkspaceRoiColor {
            get {
                return ResourceManager.GetString("ClickAndTeachWorkspaceRoiColor", resourceCulture);
            }
        }
        
        public static string ClickAndTeachWorkspaceRoiColorTooltip {
            get {
                return ResourceManager.GetString("ClickAndTeachWorkspaceRoiColorTooltip", resourceCulture);
            }
        }
        
        public static string ClickToFit {
            get {
                return ResourceManager.GetString("ClickToFit", resourceCulture);
            }
        }
        
        public static string Clippingzone {
            get {
                return ResourceManager.GetString("Clippingzone", resourceCulture);
            }
        }
        
        public static string Clone {
            get {
                return ResourceManager.GetString("Clone", resourceCulture);
            }
        }
        
        public static string Close {
            get {
                return ResourceManager.GetString("Close", resourceCulture);
            }
        }
        
        public static string CloseAll {
            get {
                return ResourceManager.GetString("CloseAll", resourceCulture);
            }
        }
        
        public static string CloseDialog {
            get {
                return ResourceManager.GetString("CloseDialog", resourceCulture);
            }
        }
        
        public static string ClosedPath {
            get {
                return ResourceManager.GetString("ClosedPath", resourceCulture);
            }
        }
        
        public static string ClosedPaths {
            get {
                return ResourceManager.GetString("ClosedPaths", resourceCulture);
            }
        }
        
        public static string Closeelliptic {
            get {
                return ResourceManager.GetString("Closeelliptic", resourceCulture);
            }
        }
        
        public static string Closegaps {
            get {
                return ResourceManager.GetString("Closegaps", resourceCulture);
            }
        }
        
        public static string ClosegapsTooltip {
            get {
                return ResourceManager.GetString("ClosegapsTooltip", resourceCulture);
            }
        }
        
        public static string Closepaths {
            get {
                return ResourceManager.GetString("Closepaths", resourceCulture);
            }
        }
        
        public static string ClosepathsTooltip {
            get {
                return ResourceManager.GetString("ClosepathsTooltip", resourceCulture);
            }
        }
        
        public static string Collapseall {
            get {
                return ResourceManager.GetString("Collapseall", resourceCulture);
            }
        }
        
        public static string Collinearitydistancemm {
            get {
                return ResourceManager.GetString("Collinearitydistancemm", resourceCulture);
            }
        }
        
        public static string Color {
            get {
                return ResourceManager.GetString("Color", resourceCulture);
            }
        }
        
        public static string Combined {
            get {
                return ResourceManager.GetString("Combined", resourceCulture);
            }
        }
        
        public static string Command {
            get {
                return ResourceManager.GetString("Command", resourceCulture);
            }
        }
        
        public static string CommandedAmplitude {
            get {
                return ResourceManager.GetString("CommandedAmplitude", resourceCulture);
            }
        }
        
        public static string Commands {
            get {
                return ResourceManager.GetString("Commands", resourceCulture);
            }
        }
        
        public static string Commonproperties {
            get {
                return ResourceManager.GetString("Commonproperties", resourceCulture);
            }
        }
        
        public static string Complexundoredooperation {
            get {
                return ResourceManager.GetString("Complexundoredooperation", resourceCulture);
            }
        }
        
        public static string Concentric {
            get {
                return ResourceManager.GetString("Concentric", resourceCulture);
            }
        }
        
        public static string Configurationname {
            get {
                return ResourceManager.GetString("Configurationname", resourceCulture);
            }
        }
        
        public static string Configurations {
            get {
                return ResourceManager.GetString("Configurations", resourceCulture);
            }
        }
        
        public static string Configure {
            get {
                return ResourceManager.GetString("Configure", resourceCulture);
            }
        }
        
        public static string Configureddevices {
            get {
                return ResourceManager.GetString("Configureddevices", resourceCulture);
            }
        }
        
        public static string Confirmation {
            get {
                return ResourceManager.GetString("Confirmation", resourceCulture);
            }
        }
        
        public static string Containers {
            get {
                return ResourceManager.GetString("Containers", resourceCulture);
            }
        }
        
        public static string Continue {
            get {
                return ResourceManager.GetString("Continue", resourceCulture);
            }
        }
        
        public static string Contour {
            get {
                return ResourceManager.GetString("Contour", resourceCulture);
            }
        }
        
        public static string Contourpoints {
            get {
                return ResourceManager.GetString("Contourpoints", resourceCulture);
            }
        }
        
        public static string Controller {
            get {
                return ResourceManager.GetString("Controller", resourceCulture);
            }
        }
        
        public static string Controlpoint1mm {
            get {
                return ResourceManager.GetString("Controlpoint1mm", resourceCulture);
            }
        }
        
        public static string Controlpoint2mm {
            get {
                return ResourceManager.GetString("Controlpoint2mm", resourceCulture);
            }
        }
        
        public static string Controlpointmm {
            get {
                return ResourceManager.GetString("Controlpointmm", resourceCulture);
            }
        }
        
        public static string ConvertFilling {
            get {
                return ResourceManager.GetString("ConvertFilling", resourceCulture);
            }
        }
        
        public static string ConvertToDrill {
            get {
                return ResourceManager.GetString("ConvertToDrill", resourceCulture);
            }
        }
        
        public static string Copy {
            get {
                return ResourceManager.GetString("Copy", resourceCulture);
            }
        }
        
        public static string Copyasanewsystemuserpenset {
            get {
                return ResourceManager.GetString("Copyasanewsystemuserpenset", resourceCulture);
            }
        }
        
        public static string Copyasnew {
            get {
                return ResourceManager.GetString("Copyasnew", resourceCulture);
            }
        }
        
        public static string Copyright {
            get {
                return ResourceManager.GetString("Copyright", resourceCulture);
            }
        }
        
        public static string CopySegment {
            get {
                return ResourceManager.GetString("CopySegment", resourceCulture);
            }
        }
        
        public static string Copyselectedjobitemsintothejobitemclipboard {
            get {
                return ResourceManager.GetString("Copyselectedjobitemsintothejobitemclipboard", resourceCulture);
            }
        }
        
        public static string Copyselectedpensintothepenclipboard {
            get {
                return ResourceManager.GetString("Copyselectedpensintothepenclipboard", resourceCulture);
            }
        }
        
        public static string Copytobasepenset {
            get {
                return ResourceManager.GetString("Copytobasepenset", resourceCulture);
            }
        }
        
        public static string Copytoclipboard {
            get {
                return ResourceManager.GetString("Copytoclipboard", resourceCulture);
            }
        }
        
        public static string Cornerradius {
            get {
                return ResourceManager.GetString("Cornerradius", resourceCulture);
            }
        }
        
        public static string Cornerradiusmm {
            get {
                return ResourceManager.GetString("Cornerradiusmm", resourceCulture);
            }
        }
        
        public static string CorrectionFileIndex {
            get {
                return ResourceManager.GetString("CorrectionFileIndex", resourceCulture);
            }
        }
        
        public static string CorrectionFileIndexTT {
            get {
                return ResourceManager.GetString("CorrectionFileIndexTT", resourceCulture);
            }
        }
        
        public static string Correctionfiles {
            get {
                return ResourceManager.GetString("Correctionfiles", resourceCulture);
            }
        }
        
        public static string Correctionfilestooltip {
            get {
                return ResourceManager.GetString("Correctionfilestooltip", resourceCulture);
            }
        }
        
        public static string Count {
            get {
                return ResourceManager.GetString("Count", resourceCulture);
            }
        }
        
        public static string Create {
            get {
                return ResourceManager.GetString("Create", resourceCulture);
            }
        }
        
        public static string Createcombinedvectorgraphic {
            get {
                return ResourceManager.GetString("Createcombinedvectorgraphic", resourceCulture);
            }
        }
        
        public static string CreatecombinedvectorgraphicTooltip {
            get {
                return ResourceManager.GetString("CreatecombinedvectorgraphicTooltip", resourceCulture);
            }
        }
        
        public static string CreateObject {
            get {
                return ResourceManager.GetString("CreateObject", resourceCulture);
            }
        }
        
        public static string CreateSupportData {
            get {
                return ResourceManager.GetString("CreateSupportData", resourceCulture);
            }
        }
        
        public static string Crosshatch {
            get {
                return ResourceManager.GetString("Crosshatch", resourceCulture);
            }
        }
        
        public static string Crossproduct {
            get {
                return ResourceManager.GetString("Crossproduct", resourceCulture);
            }
        }
        
        public static string Cubiccurves {
            get {
                return ResourceManager.GetString("Cubiccurves", resourceCulture);
            }
        }
        
        public static string Cubiccurvesby {
            get {
                return ResourceManager.GetString("Cubiccurvesby", resourceCulture);
            }
        }
        
        public static string CubiccurvesTooltip {
            get {
                return ResourceManager.GetString("CubiccurvesTooltip", resourceCulture);
            }
        }
        
        public static string CubiccurvesTooltip2 {
            get {
                return ResourceManager.GetString("CubiccurvesTooltip2", resourceCulture);
            }
        }
        
        public static string CubiccurvesTooltip3 {
            get {
                return ResourceManager.GetString("CubiccurvesTooltip3", resourceCulture);
            }
        }
        
        public static string CubiccurvesTooltip4 {
            get {
                return ResourceManager.GetString("CubiccurvesTooltip4", resourceCulture);
            }
        }
        
        public static string Currentobject {
            get {
                return ResourceManager.GetString("Currentobject", resourceCulture);
            }
        }
        
        public static string CustomerLogging {
            get {
                return ResourceManager.GetString("CustomerLogging", resourceCulture);
            }
        }
        
        public static string Customui {
            get {
                return ResourceManager.GetString("Customui", resourceCulture);
            }
        }
        
        public static string CustomuiTitle {
            get {
                return ResourceManager.GetString("CustomuiTitle", resourceCulture);
            }
        }
        
        public static string Cut {
            get {
                return ResourceManager.GetString("Cut", resourceCulture);
            }
        }
        
        public static string Cutselectedjobitemsintothejobitemclipboard {
            get {
                return ResourceManager.GetString("Cutselectedjobitemsintothejobitemclipboard", resourceCulture);
            }
        }
        
        public static string Cutselectedpensintothepenclipboard {
            get {
                return ResourceManager.GetString("Cutselectedpensintothepenclipboard", resourceCulture);
            }
        }
        
        public static string Cycle {
            get {
                return ResourceManager.GetString("Cycle", resourceCulture);
            }
        }
        
        public static string D {
            get {
                return ResourceManager.GetString("D", resourceCulture);
            }
        }
        
        public static string Dashapply {
            get {
                return ResourceManager.GetString("Dashapply", resourceCulture);
            }
        }
        
        public static string Dashcancel {
            get {
                return ResourceManager.GetString("Dashcancel", resourceCulture);
            }
        }
        
        public static string DashDelete {
            get {
                return ResourceManager.GetString("DashDelete", resourceCulture);
            }
        }
        
        public static string Dashedline {
            get {
                return ResourceManager.GetString("Dashedline", resourceCulture);
            }
        }
        
        public static string DashedLineAbbr {
            get {
                return ResourceManager.GetString("DashedLineAbbr", resourceCulture);
            }
        }
        
        public static string DashedLineOffsetAbbr {
            get {
                return ResourceManager.GetString("DashedLineOffsetAbbr", resourceCulture);
            }
        }
        
        public static string Dashedlineoffsetmm {
            get {
                return ResourceManager.GetString("Dashedlineoffsetmm", resourceCulture);
            }
        }
        
        public static string DashedLinePatternAbbr {
            get {
                return ResourceManager.GetString("DashedLinePatternAbbr", resourceCulture);
            }
        }
        
        public static string Dashedlinepatternmm {
            get {
                return ResourceManager.GetString("Dashedlinepatternmm", resourceCulture);
            }
        }
        
        public static string Dashnew {
            get {
                return ResourceManager.GetString("Dashnew", resourceCulture);
            }
        }
        
        public static string Dashno {
            get {
                return ResourceManager.GetString("Dashno", resourceCulture);
            }
        }
        
        public static string Dashok {
            get {
                return ResourceManager.GetString("Dashok", resourceCulture);
            }
        }
        
        public static string Dashpreferences {
            get {
                return ResourceManager.GetString("Dashpreferences", resourceCulture);
            }
        }
        
        public static string Dashredo {
            get {
                return ResourceManager.GetString("Dashredo", resourceCulture);
            }
        }
        
        public static string Dashundo {
            get {
                return ResourceManager.GetString("Dashundo", resourceCulture);
            }
        }
        
        public static string Dashyes {
            get {
                return ResourceManager.GetString("Dashyes", resourceCulture);
            }
        }
        
        public static string Dashyestoall {
            get {
                return ResourceManager.GetString("Dashyestoall", resourceCulture);
            }
        }
        
        public static string Datadirectory {
            get {
                return ResourceManager.GetString("Datadirectory", resourceCulture);
            }
        }
        
        public static string ddd {
            get {
                return ResourceManager.GetString("ddd", resourceCulture);
            }
        }
        
        public static string Decelerationdelayµs {
            get {
                return ResourceManager.GetString("Decelerationdelayµs", resourceCulture);
            }
        }
        
        public static string DecelerationDeleyAbbr {
            get {
                return ResourceManager.GetString("DecelerationDeleyAbbr", resourceCulture);
            }
        }
        
        public static string Decideswhattodowhenanoperationwillcreateacomplexundoredo {
            get {
                return ResourceManager.GetString("Decideswhattodowhenanoperationwillcreateacomplexundoredo", resourceCulture);
            }
        }
        
        public static string Decimalplaces {
            get {
                return ResourceManager.GetString("Decimalplaces", resourceCulture);
            }
        }
        
        public static string Decimalplacestooltip {
            get {
                return ResourceManager.GetString("Decimalplacestooltip", resourceCulture);
            }
        }
        
        public static string Decreasesize {
            get {
                return ResourceManager.GetString("Decreasesize", resourceCulture);
            }
        }
        
        public static string Default {
            get {
                return ResourceManager.GetString("Default", resourceCulture);
            }
        }
        
        public static string DefaultJob {
            get {
                return ResourceManager.GetString("DefaultJob", resourceCulture);
            }
        }
        
        public static string DefaultJobTooltip {
            get {
                return ResourceManager.GetString("DefaultJobTooltip", resourceCulture);
            }
        }
        
        public static string Defaultpenset {
            get {
                return ResourceManager.GetString("Defaultpenset", resourceCulture);
            }
        }
        
        public static string DefaultPenToolTip {
            get {
                return ResourceManager.GetString("DefaultPenToolTip", resourceCulture);
            }
        }
        
        public static string Defaultscancontroller {
            get {
                return ResourceManager.GetString("Defaultscancontroller", resourceCulture);
            }
        }
        
        public static string DefaultTimeout {
            get {
                return ResourceManager.GetString("DefaultTimeout", resourceCulture);
            }
        }
        
        public static string Defaultzmm {
            get {
                return ResourceManager.GetString("Defaultzmm", resourceCulture);
            }
        }
        
        public static string DefineMeasureStartPosition {
            get {
                return ResourceManager.GetString("DefineMeasureStartPosition", resourceCulture);
            }
        }
        
        public static string DefineMeasureStartPositionData {
            get {
                return ResourceManager.GetString("DefineMeasureStartPositionData", resourceCulture);
            }
        }
        
        public static string DeflectionUnit {
            get {
                return ResourceManager.GetString("DeflectionUnit", resourceCulture);
            }
        }
        
        public static string Deflectionunits {
            get {
                return ResourceManager.GetString("Deflectionunits", resourceCulture);
            }
        }
        
        public static string DeflectionunitsHeader {
            get {
                return ResourceManager.GetString("DeflectionunitsHeader", resourceCulture);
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
        
        public static string Delayµs {
            get {
                return ResourceManager.GetString("Delayµs", resourceCulture);
            }
        }
        
        public static string Delaythatisappliedafterdecelerationattheendofamarkvector {
            get {
                return ResourceManager.GetString("Delaythatisappliedafterdecelerationattheendofamarkvector", resourceCulture);
            }
        }
        
        public static string Delaythatisappliedafterthejumptotheextendedstartpositionbeforeacceleration {
            get {
                return ResourceManager.GetString("Delaythatisappliedafterthejumptotheextendedstartpositionbeforeacceleration", resourceCulture);
            }
        }
        
        public static string Delete {
            get {
                return ResourceManager.GetString("Delete", resourceCulture);
            }
        }
        
        public static string DeleteAllRows {
            get {
                return ResourceManager.GetString("DeleteAllRows", resourceCulture);
            }
        }
        
        public static string Deleteholder0commandholder1 {
            get {
                return ResourceManager.GetString("Deleteholder0commandholder1", resourceCulture);
            }
        }
        
        public static string Deleteholder0jobElementholder1 {
            get {
                return ResourceManager.GetString("Deleteholder0jobElementholder1", resourceCulture);
            }
        }
        
        public static string Deleteholder0layerholder1 {
            get {
                return ResourceManager.GetString("Deleteholder0layerholder1", resourceCulture);
            }
        }
        
        public static string Deleteholder0pathholder1 {
            get {
                return ResourceManager.GetString("Deleteholder0pathholder1", resourceCulture);
            }
        }
        
        public static string Deleteholder0penholder1 {
            get {
                return ResourceManager.GetString("Deleteholder0penholder1", resourceCulture);
            }
        }
        
        public static string Deletepen {
            get {
                return ResourceManager.GetString("Deletepen", resourceCulture);
            }
        }
        
        public static string Deletepenholder0 {
            get {
                return ResourceManager.GetString("Deletepenholder0", resourceCulture);
            }
        }
        
        public static string Deletepensetholder0 {
            get {
                return ResourceManager.GetString("Deletepensetholder0", resourceCulture);
            }
        }
        
        public static string DeleteRow {
            get {
                return ResourceManager.GetString("DeleteRow", resourceCulture);
            }
        }
        
        public static string DeleteSavedSettings {
            get {
                return ResourceManager.GetString("DeleteSavedSettings", resourceCulture);
            }
        }
        
        public static string Deleteselectedpens {
            get {
                return ResourceManager.GetString("Deleteselectedpens", resourceCulture);
            }
        }
        
        public static string Deletesettingholder0 {
            get {
                return ResourceManager.GetString("Deletesettingholder0", resourceCulture);
            }
        }
        
        public static string Deletetemplateholder0 {
            get {
                return ResourceManager.GetString("Deletetemplateholder0", resourceCulture);
            }
        }
        
        public static string DeleteTemplateTooltip {
            get {
                return ResourceManager.GetString("DeleteTemplateTooltip", resourceCulture);
            }
        }
        
        public static string Deletewithoutclosing {
            get {
                return ResourceManager.GetString("Deletewithoutclosing", resourceCulture);
            }
        }
        
        public static string DeltaValue {
            get {
                return ResourceManager.GetString("DeltaValue", resourceCulture);
            }
        }
        
        public static string Description {
            get {
                return ResourceManager.GetString("Description", resourceCulture);
            }
        }
        
        public static string DesignParameterFinder {
            get {
                return ResourceManager.GetString("DesignParameterFinder", resourceCulture);
            }
        }
        
        public static string Device {
            get {
                return ResourceManager.GetString("Device", resourceCulture);
            }
        }
        
        public static string Deviceconfiguration {
            get {
                return ResourceManager.GetString("Deviceconfiguration", resourceCulture);
            }
        }
        
        public static string Devicecontrollerandportmappingreferences {
            get {
                return ResourceManager.GetString("Devicecontrollerandportmappingreferences", resourceCulture);
            }
        }
        
        public static string DeviceDoesNotSupportConnectionStatusTooltip {
            get {
                return ResourceManager.GetString("DeviceDoesNotSupportConnectionStatusTooltip", resourceCulture);
            }
        }
        
        public static string DeviceIsConnectedAndReadyTooltip {
            get {
                return ResourceManager.GetString("DeviceIsConnectedAndReadyTooltip", resourceCulture);
            }
        }
        
        public static string DeviceIsConnectedButNotReadyTooltip {
            get {
                return ResourceManager.GetString("DeviceIsConnectedButNotReadyTooltip", resourceCulture);
            }
        }
        
        public static string DeviceIsDisconnected {
            get {
                return ResourceManager.GetString("DeviceIsDisconnected", resourceCulture);
            }
        }
        
        public static string DeviceIsInStandAloneModeTooltip {
            get {
                return ResourceManager.GetString("DeviceIsInStandAloneModeTooltip", resourceCulture);
            }
        }
        
        public static string DeviceIsSerialLaserNotReadyTooltip {
            get {
                return ResourceManager.GetString("DeviceIsSerialLaserNotReadyTooltip", resourceCulture);
            }
        }
        
        public static string DeviceIsSerialLaserReadyTooltip {
            get {
                return ResourceManager.GetString("DeviceIsSerialLaserReadyTooltip", resourceCulture);
            }
        }
        
        public static string DeviceIsSerialPortComErrorTooltip {
            get {
                return ResourceManager.GetString("DeviceIsSerialPortComErrorTooltip", resourceCulture);
            }
        }
        
        public static string DeviceIsSerialPortNotConnectedTooltip {
            get {
                return ResourceManager.GetString("DeviceIsSerialPortNotConnectedTooltip", resourceCulture);
            }
        }
        
        public static string DeviceIsSerialPortStillUnusedTooltip {
            get {
                return ResourceManager.GetString("DeviceIsSerialPortStillUnusedTooltip", resourceCulture);
            }
        }
        
        public static string Devices {
            get {
                return ResourceManager.GetString("Devices", resourceCulture);
            }
        }
        
        public static string Devicesettings {
            get {
                return ResourceManager.GetString("Devicesettings", resourceCulture);
            }
        }
        
        public static string Devicetooltip {
            get {
                return ResourceManager.GetString("Devicetooltip", resourceCulture);
            }
        }
        
        public static string DeviceType {
            get {
                return ResourceManager.GetString("DeviceType", resourceCulture);
            }
        }
        
        public static string DeviceValidation {
            get {
                return ResourceManager.GetString("DeviceValidation", resourceCulture);
            }
        }
        
        public static string Direction {
            get {
                return ResourceManager.GetString("Direction", resourceCulture);
            }
        }
        
        public static string Disabled {
            get {
                return ResourceManager.GetString("Disabled", resourceCulture);
            }
        }
        
        public static string DisabledUpper {
            get {
                return ResourceManager.GetString("DisabledUpper", resourceCulture);
            }
        }
        
        public static string DisableMonitoring {
            get {
                return ResourceManager.GetString("DisableMonitoring", resourceCulture);
            }
        }
        
        public static string DisableMonitoringText {
            get {
                return ResourceManager.GetString("DisableMonitoringText", resourceCulture);
            }
        }
        
        public static string DisableNotification {
            get {
                return ResourceManager.GetString("DisableNotification", resourceCulture);
            }
        }
        
        public static string DisableNotificationText {
            get {
                return ResourceManager.GetString("DisableNotificationText", resourceCulture);
            }
        }
        
        public static string Display {
            get {
                return ResourceManager.GetString("Display", resourceCulture);
            }
        }
        
        public static string Displayedstrokethickness {
            get {
                return ResourceManager.GetString("Displayedstrokethickness", resourceCulture);
            }
        }
        
        public static string DisplayGrid {
            get {
                return ResourceManager.GetString("DisplayGrid", resourceCulture);
            }
        }
        
        public static string DisplayGuidelines {
            get {
                return ResourceManager.GetString("DisplayGuidelines", resourceCulture);
            }
        }
        
        public static string DisplayJumpVectors {
            get {
                return ResourceManager.GetString("DisplayJumpVectors", resourceCulture);
            }
        }
        
        public static string DisplayOptions {
            get {
                return ResourceManager.GetString("DisplayOptions", resourceCulture);
            }
        }
        
        public static string DisplaySharpConerns {
            get {
                return ResourceManager.GetString("DisplaySharpConerns", resourceCulture);
            }
        }
        
        public static string Displaysthejumpvectorsinthecoloroftheusedpenotherwisedarkredisused {
            get {
                return ResourceManager.GetString("Displaysthejumpvectorsinthecoloroftheusedpenotherwisedarkredisused", resourceCulture);
            }
        }
        
        public static string DisplayVectorTips {
            get {
                return ResourceManager.GetString("DisplayVectorTips", resourceCulture);
            }
        }
        
        public static string Distancemeasurementchildmustbesettosingleoutput {
            get {
                return ResourceManager.GetString("Distancemeasurementchildmustbesettosingleoutput", resourceCulture);
            }
        }
    }
}
