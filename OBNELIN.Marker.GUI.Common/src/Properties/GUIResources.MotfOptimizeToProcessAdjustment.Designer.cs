namespace OBNELIN.Marker.GUI.Common.Properties {
    using System;
    
    
    public partial class GUIResources {

        public static string MotfOptimize {
            get {
                return ResourceManager.GetString("MotfOptimize", resourceCulture);
            }
        }

        public static string MotfOptimizeTT {
            get {
                return ResourceManager.GetString("MotfOptimizeTT", resourceCulture);
            }
        }

        public static string Move {
            get {
                return ResourceManager.GetString("Move", resourceCulture);
            }
        }

        public static string Move1 {
            get {
                return ResourceManager.GetString("Move1", resourceCulture);
            }
        }

        public static string MoveDots {
            get {
                return ResourceManager.GetString("MoveDots", resourceCulture);
            }
        }

        public static string Movedown {
            get {
                return ResourceManager.GetString("Movedown", resourceCulture);
            }
        }

        public static string Movefillingdown {
            get {
                return ResourceManager.GetString("Movefillingdown", resourceCulture);
            }
        }

        public static string Movefillingup {
            get {
                return ResourceManager.GetString("Movefillingup", resourceCulture);
            }
        }

        public static string Moveleft {
            get {
                return ResourceManager.GetString("Moveleft", resourceCulture);
            }
        }

        public static string MoveModeAborted {
            get {
                return ResourceManager.GetString("MoveModeAborted", resourceCulture);
            }
        }

        public static string MoveModeFirstSelectedSourcePoint {
            get {
                return ResourceManager.GetString("MoveModeFirstSelectedSourcePoint", resourceCulture);
            }
        }

        public static string MoveModeFirstSelectedTargetPoint {
            get {
                return ResourceManager.GetString("MoveModeFirstSelectedTargetPoint", resourceCulture);
            }
        }

        public static string MoveModeMoving {
            get {
                return ResourceManager.GetString("MoveModeMoving", resourceCulture);
            }
        }

        public static string MoveModeMovingDone {
            get {
                return ResourceManager.GetString("MoveModeMovingDone", resourceCulture);
            }
        }

        public static string MoveModeOffset {
            get {
                return ResourceManager.GetString("MoveModeOffset", resourceCulture);
            }
        }

        public static string MoveModeRotation {
            get {
                return ResourceManager.GetString("MoveModeRotation", resourceCulture);
            }
        }

        public static string MoveModeScale {
            get {
                return ResourceManager.GetString("MoveModeScale", resourceCulture);
            }
        }

        public static string MoveModeSecondSelectedSourcePoint {
            get {
                return ResourceManager.GetString("MoveModeSecondSelectedSourcePoint", resourceCulture);
            }
        }

        public static string MoveModeSecondSelectedTargetPoint {
            get {
                return ResourceManager.GetString("MoveModeSecondSelectedTargetPoint", resourceCulture);
            }
        }

        public static string MoveModeSelectFirstSourcePoint {
            get {
                return ResourceManager.GetString("MoveModeSelectFirstSourcePoint", resourceCulture);
            }
        }

        public static string MoveModeSelectFirstTargetPoint {
            get {
                return ResourceManager.GetString("MoveModeSelectFirstTargetPoint", resourceCulture);
            }
        }

        public static string MoveModeSelectSecondSourcePoint {
            get {
                return ResourceManager.GetString("MoveModeSelectSecondSourcePoint", resourceCulture);
            }
        }

        public static string MoveModeSelectSecondTargetPoint {
            get {
                return ResourceManager.GetString("MoveModeSelectSecondTargetPoint", resourceCulture);
            }
        }

        public static string MoveModeSelectThirdSourcePoint {
            get {
                return ResourceManager.GetString("MoveModeSelectThirdSourcePoint", resourceCulture);
            }
        }

        public static string MoveModeSelectThirdTargetPoint {
            get {
                return ResourceManager.GetString("MoveModeSelectThirdTargetPoint", resourceCulture);
            }
        }

        public static string MoveModeSeveralObjects {
            get {
                return ResourceManager.GetString("MoveModeSeveralObjects", resourceCulture);
            }
        }

        public static string MoveModeThirdSelectedSourcePoint {
            get {
                return ResourceManager.GetString("MoveModeThirdSelectedSourcePoint", resourceCulture);
            }
        }

        public static string MoveModeThirdSelectedTargetPoint {
            get {
                return ResourceManager.GetString("MoveModeThirdSelectedTargetPoint", resourceCulture);
            }
        }

        public static string Moveright {
            get {
                return ResourceManager.GetString("Moveright", resourceCulture);
            }
        }

        public static string Movesaselectedobjectisaboutthisdistancewhenusingthecursorkeys {
            get {
                return ResourceManager.GetString("Movesaselectedobjectisaboutthisdistancewhenusingthecursorkeys", resourceCulture);
            }
        }

        public static string MoveSelectedRowDown {
            get {
                return ResourceManager.GetString("MoveSelectedRowDown", resourceCulture);
            }
        }

        public static string MoveSelectedRowUp {
            get {
                return ResourceManager.GetString("MoveSelectedRowUp", resourceCulture);
            }
        }

        public static string Movetocombinedvectorgraphic {
            get {
                return ResourceManager.GetString("Movetocombinedvectorgraphic", resourceCulture);
            }
        }

        public static string Moveup {
            get {
                return ResourceManager.GetString("Moveup", resourceCulture);
            }
        }

        public static string Movex {
            get {
                return ResourceManager.GetString("Movex", resourceCulture);
            }
        }

        public static string MoveXLeft {
            get {
                return ResourceManager.GetString("MoveXLeft", resourceCulture);
            }
        }

        public static string MoveXRight {
            get {
                return ResourceManager.GetString("MoveXRight", resourceCulture);
            }
        }

        public static string Movey {
            get {
                return ResourceManager.GetString("Movey", resourceCulture);
            }
        }

        public static string MoveYDown {
            get {
                return ResourceManager.GetString("MoveYDown", resourceCulture);
            }
        }

        public static string MoveYUp {
            get {
                return ResourceManager.GetString("MoveYUp", resourceCulture);
            }
        }

        public static string Mrbracketed {
            get {
                return ResourceManager.GetString("Mrbracketed", resourceCulture);
            }
        }

        public static string Multifieldmode {
            get {
                return ResourceManager.GetString("Multifieldmode", resourceCulture);
            }
        }

        public static string Multipleitemsareselectedpleaseselectonlyoneitemtoshowitssettings {
            get {
                return ResourceManager.GetString("Multipleitemsareselectedpleaseselectonlyoneitemtoshowitssettings", resourceCulture);
            }
        }

        public static string Name {
            get {
                return ResourceManager.GetString("Name", resourceCulture);
            }
        }

        public static string NameAbbr {
            get {
                return ResourceManager.GetString("NameAbbr", resourceCulture);
            }
        }

        public static string New {
            get {
                return ResourceManager.GetString("New", resourceCulture);
            }
        }

        public static string Newjob {
            get {
                return ResourceManager.GetString("Newjob", resourceCulture);
            }
        }

        public static string No {
            get {
                return ResourceManager.GetString("No", resourceCulture);
            }
        }

        public static string Nocontainerfound {
            get {
                return ResourceManager.GetString("Nocontainerfound", resourceCulture);
            }
        }

        public static string Nocontainerselected {
            get {
                return ResourceManager.GetString("Nocontainerselected", resourceCulture);
            }
        }

        public static string NoDefaultJobDefined {
            get {
                return ResourceManager.GetString("NoDefaultJobDefined", resourceCulture);
            }
        }

        public static string Noitemisselectedpleaseselectanitemtoshowitssettings {
            get {
                return ResourceManager.GetString("Noitemisselectedpleaseselectanitemtoshowitssettings", resourceCulture);
            }
        }

        public static string NoLaserOnCommandIsFoundInTheSelectedItems {
            get {
                return ResourceManager.GetString("NoLaserOnCommandIsFoundInTheSelectedItems", resourceCulture);
            }
        }

        public static string NoLaserWarning {
            get {
                return ResourceManager.GetString("NoLaserWarning", resourceCulture);
            }
        }

        public static string NoLicenceFound {
            get {
                return ResourceManager.GetString("NoLicenceFound", resourceCulture);
            }
        }

        public static string Nonmarkablechildmustbesettosingleoutput {
            get {
                return ResourceManager.GetString("Nonmarkablechildmustbesettosingleoutput", resourceCulture);
            }
        }

        public static string NonRecursively {
            get {
                return ResourceManager.GetString("NonRecursively", resourceCulture);
            }
        }

        public static string NoScancontrollerFound {
            get {
                return ResourceManager.GetString("NoScancontrollerFound", resourceCulture);
            }
        }

        public static string Noscancontrollerisincluded {
            get {
                return ResourceManager.GetString("Noscancontrollerisincluded", resourceCulture);
            }
        }

        public static string NoScanControllerMsg {
            get {
                return ResourceManager.GetString("NoScanControllerMsg", resourceCulture);
            }
        }

        public static string NoScanControllerSelected {
            get {
                return ResourceManager.GetString("NoScanControllerSelected", resourceCulture);
            }
        }

        public static string NoScannerWarning {
            get {
                return ResourceManager.GetString("NoScannerWarning", resourceCulture);
            }
        }

        public static string NotConnectedScanControllers {
            get {
                return ResourceManager.GetString("NotConnectedScanControllers", resourceCulture);
            }
        }

        public static string Notificationlogger {
            get {
                return ResourceManager.GetString("Notificationlogger", resourceCulture);
            }
        }

        public static string Notifications {
            get {
                return ResourceManager.GetString("Notifications", resourceCulture);
            }
        }

        public static string NotificationsTitle {
            get {
                return ResourceManager.GetString("NotificationsTitle", resourceCulture);
            }
        }

        public static string NoWorkspaceConfiguration {
            get {
                return ResourceManager.GetString("NoWorkspaceConfiguration", resourceCulture);
            }
        }

        public static string Number100isequalto10v {
            get {
                return ResourceManager.GetString("Number100isequalto10v", resourceCulture);
            }
        }

        public static string Numbermeasurementsonscanline {
            get {
                return ResourceManager.GetString("Numbermeasurementsonscanline", resourceCulture);
            }
        }

        public static string Numberof {
            get {
                return ResourceManager.GetString("Numberof", resourceCulture);
            }
        }

        public static string Numberofexecutions {
            get {
                return ResourceManager.GetString("Numberofexecutions", resourceCulture);
            }
        }

        public static string Numberofinsets {
            get {
                return ResourceManager.GetString("Numberofinsets", resourceCulture);
            }
        }

        public static string Numberoflayers {
            get {
                return ResourceManager.GetString("Numberoflayers", resourceCulture);
            }
        }

        public static string Numberoflines {
            get {
                return ResourceManager.GetString("Numberoflines", resourceCulture);
            }
        }

        public static string Numberofpaths {
            get {
                return ResourceManager.GetString("Numberofpaths", resourceCulture);
            }
        }

        public static string Numberofpoints {
            get {
                return ResourceManager.GetString("Numberofpoints", resourceCulture);
            }
        }

        public static string Numberofscanlines {
            get {
                return ResourceManager.GetString("Numberofscanlines", resourceCulture);
            }
        }

        public static string NumberOfSlicesTT {
            get {
                return ResourceManager.GetString("NumberOfSlicesTT", resourceCulture);
            }
        }

        public static string Numberofsubelements {
            get {
                return ResourceManager.GetString("Numberofsubelements", resourceCulture);
            }
        }

        public static string O {
            get {
                return ResourceManager.GetString("O", resourceCulture);
            }
        }
        
        public static string Object {
            get {
                return ResourceManager.GetString("Object", resourceCulture);
            }
        }

        public static string Objectproperties {
            get {
                return ResourceManager.GetString("Objectproperties", resourceCulture);
            }
        }

        public static string Objects {
            get {
                return ResourceManager.GetString("Objects", resourceCulture);
            }
        }

        public static string ObjectSelection {
            get {
                return ResourceManager.GetString("ObjectSelection", resourceCulture);
            }
        }

        public static string Objectsettings {
            get {
                return ResourceManager.GetString("Objectsettings", resourceCulture);
            }
        }

        public static string ObjectsTitle {
            get {
                return ResourceManager.GetString("ObjectsTitle", resourceCulture);
            }
        }

        public static string Objecttransformation {
            get {
                return ResourceManager.GetString("Objecttransformation", resourceCulture);
            }
        }

        public static string ObjecttransformationTitle {
            get {
                return ResourceManager.GetString("ObjecttransformationTitle", resourceCulture);
            }
        }

        public static string Off {
            get {
                return ResourceManager.GetString("Off", resourceCulture);
            }
        }

        public static string Offset {
            get {
                return ResourceManager.GetString("Offset", resourceCulture);
            }
        }

        public static string Offsetdeltamm {
            get {
                return ResourceManager.GetString("Offsetdeltamm", resourceCulture);
            }
        }

        public static string Offsetmm {
            get {
                return ResourceManager.GetString("Offsetmm", resourceCulture);
            }
        }

        public static string Ok {
            get {
                return ResourceManager.GetString("Ok", resourceCulture);
            }
        }

        public static string Onepointpervectorcommandandnpointsforpolyline {
            get {
                return ResourceManager.GetString("Onepointpervectorcommandandnpointsforpolyline", resourceCulture);
            }
        }

        public static string Onlyselectedobjects {
            get {
                return ResourceManager.GetString("Onlyselectedobjects", resourceCulture);
            }
        }

        public static string Onlyvisibleifpulsewidthdefinitioninlaserconfigurationissettomanual {
            get {
                return ResourceManager.GetString("Onlyvisibleifpulsewidthdefinitioninlaserconfigurationissettomanual", resourceCulture);
            }
        }

        public static string Opacity {
            get {
                return ResourceManager.GetString("Opacity", resourceCulture);
            }
        }

        public static string OpacityTooltip {
            get {
                return ResourceManager.GetString("OpacityTooltip", resourceCulture);
            }
        }

        public static string Open {
            get {
                return ResourceManager.GetString("Open", resourceCulture);
            }
        }

        public static string Openfilefolder {
            get {
                return ResourceManager.GetString("Openfilefolder", resourceCulture);
            }
        }

        public static string Openjob {
            get {
                return ResourceManager.GetString("Openjob", resourceCulture);
            }
        }
        
        public static string OpenPath {
            get {
                return ResourceManager.GetString("OpenPath", resourceCulture);
            }
        }

        public static string Opensthedialogforselectingnewwindowsusersorwindowsgroupstoadd {
            get {
                return ResourceManager.GetString("Opensthedialogforselectingnewwindowsusersorwindowsgroupstoadd", resourceCulture);
            }
        }

        public static string OpenTimeoutTooltip {
            get {
                return ResourceManager.GetString("OpenTimeoutTooltip", resourceCulture);
            }
        }

        public static string Operations {
            get {
                return ResourceManager.GetString("Operations", resourceCulture);
            }
        }

        public static string OpticalPulseWidth {
            get {
                return ResourceManager.GetString("OpticalPulseWidth", resourceCulture);
            }
        }

        public static string OpticalPulseWidthAbbr {
            get {
                return ResourceManager.GetString("OpticalPulseWidthAbbr", resourceCulture);
            }
        }

        public static string OpticalPulseWidthIndex {
            get {
                return ResourceManager.GetString("OpticalPulseWidthIndex", resourceCulture);
            }
        }

        public static string OpticalPulseWidthIndexAbbr {
            get {
                return ResourceManager.GetString("OpticalPulseWidthIndexAbbr", resourceCulture);
            }
        }

        public static string OpticalPulseWidthIndexTooltip {
            get {
                return ResourceManager.GetString("OpticalPulseWidthIndexTooltip", resourceCulture);
            }
        }

        public static string OpticalPulseWidthNs {
            get {
                return ResourceManager.GetString("OpticalPulseWidthNs", resourceCulture);
            }
        }

        public static string Optimization {
            get {
                return ResourceManager.GetString("Optimization", resourceCulture);
            }
        }

        public static string Options {
            get {
                return ResourceManager.GetString("Options", resourceCulture);
            }
        }

        public static string Orientation {
            get {
                return ResourceManager.GetString("Orientation", resourceCulture);
            }
        }

        public static string Orientationangle {
            get {
                return ResourceManager.GetString("Orientationangle", resourceCulture);
            }
        }

        public static string Outline {
            get {
                return ResourceManager.GetString("Outline", resourceCulture);
            }
        }

        public static string OutlineAbbr {
            get {
                return ResourceManager.GetString("OutlineAbbr", resourceCulture);
            }
        }

        public static string OutlineTT {
            get {
                return ResourceManager.GetString("OutlineTT", resourceCulture);
            }
        }

        public static string OutOfDate {
            get {
                return ResourceManager.GetString("OutOfDate", resourceCulture);
            }
        }

        public static string OutOfField {
            get {
                return ResourceManager.GetString("OutOfField", resourceCulture);
            }
        }

        public static string Overlap {
            get {
                return ResourceManager.GetString("Overlap", resourceCulture);
            }
        }

        public static string OverlappingFactor {
            get {
                return ResourceManager.GetString("OverlappingFactor", resourceCulture);
            }
        }

        public static string OverlappingFactorTooltip {
            get {
                return ResourceManager.GetString("OverlappingFactorTooltip", resourceCulture);
            }
        }

        public static string Overridetemplateholder0 {
            get {
                return ResourceManager.GetString("Overridetemplateholder0", resourceCulture);
            }
        }

        public static string OverwriteBase {
            get {
                return ResourceManager.GetString("OverwriteBase", resourceCulture);
            }
        }

        public static string OverwriteDefault {
            get {
                return ResourceManager.GetString("OverwriteDefault", resourceCulture);
            }
        }

        public static string Overwriteerror {
            get {
                return ResourceManager.GetString("Overwriteerror", resourceCulture);
            }
        }

        public static string OverWriteExistingPenWarning {
            get {
                return ResourceManager.GetString("OverWriteExistingPenWarning", resourceCulture);
            }
        }

        public static string Overwritingtemplateholder0notallowedduetouserpermissions {
            get {
                return ResourceManager.GetString("Overwritingtemplateholder0notallowedduetouserpermissions", resourceCulture);
            }
        }

        public static string P {
            get {
                return ResourceManager.GetString("P", resourceCulture);
            }
        }

        public static string Padding {
            get {
                return ResourceManager.GetString("Padding", resourceCulture);
            }
        }

        public static string Panels {
            get {
                return ResourceManager.GetString("Panels", resourceCulture);
            }
        }

        public static string ParameterFinder {
            get {
                return ResourceManager.GetString("ParameterFinder", resourceCulture);
            }
        }

        public static string ParameterJumpDelay {
            get {
                return ResourceManager.GetString("ParameterJumpDelay", resourceCulture);
            }
        }

        public static string ParameterJumpSpeed {
            get {
                return ResourceManager.GetString("ParameterJumpSpeed", resourceCulture);
            }
        }

        public static string ParameterLaserFrequencyKHz {
            get {
                return ResourceManager.GetString("ParameterLaserFrequencyKHz", resourceCulture);
            }
        }

        public static string ParameterLaserOffDelay {
            get {
                return ResourceManager.GetString("ParameterLaserOffDelay", resourceCulture);
            }
        }

        public static string ParameterLaserOnDelay {
            get {
                return ResourceManager.GetString("ParameterLaserOnDelay", resourceCulture);
            }
        }

        public static string ParameterLaserPower {
            get {
                return ResourceManager.GetString("ParameterLaserPower", resourceCulture);
            }
        }

        public static string ParameterLaserPulseWidthµs {
            get {
                return ResourceManager.GetString("ParameterLaserPulseWidthµs", resourceCulture);
            }
        }

        public static string ParameterLaserSecondaryPower {
            get {
                return ResourceManager.GetString("ParameterLaserSecondaryPower", resourceCulture);
            }
        }

        public static string ParameterMarkDelay {
            get {
                return ResourceManager.GetString("ParameterMarkDelay", resourceCulture);
            }
        }

        public static string ParameterMarkSpeed {
            get {
                return ResourceManager.GetString("ParameterMarkSpeed", resourceCulture);
            }
        }

        public static string ParameterPolyDelay {
            get {
                return ResourceManager.GetString("ParameterPolyDelay", resourceCulture);
            }
        }

        public static string ParameterSkywritingExtensionTimeµs {
            get {
                return ResourceManager.GetString("ParameterSkywritingExtensionTimeµs", resourceCulture);
            }
        }

        public static string Parentofdsmustbesingleoutput {
            get {
                return ResourceManager.GetString("Parentofdsmustbesingleoutput", resourceCulture);
            }
        }

        public static string Passes {
            get {
                return ResourceManager.GetString("Passes", resourceCulture);
            }
        }

        public static string Paste {
            get {
                return ResourceManager.GetString("Paste", resourceCulture);
            }
        }

        public static string Pastejobitemsfromthejobitemclipboardintothisjob {
            get {
                return ResourceManager.GetString("Pastejobitemsfromthejobitemclipboardintothisjob", resourceCulture);
            }
        }

        public static string Pastepensfromthepenclipboardintothispenset {
            get {
                return ResourceManager.GetString("Pastepensfromthepenclipboardintothispenset", resourceCulture);
            }
        }

        public static string Pastethepeninthepenclipboardintopen0 {
            get {
                return ResourceManager.GetString("Pastethepeninthepenclipboardintopen0", resourceCulture);
            }
        }

        public static string Path {
            get {
                return ResourceManager.GetString("Path", resourceCulture);
            }
        }

        public static string Paths {
            get {
                return ResourceManager.GetString("Paths", resourceCulture);
            }
        }

        public static string PathsByPen {
            get {
                return ResourceManager.GetString("PathsByPen", resourceCulture);
            }
        }

        public static string Pathstartsharpcornerradiuspixel {
            get {
                return ResourceManager.GetString("Pathstartsharpcornerradiuspixel", resourceCulture);
            }
        }

        public static string Pattern {
            get {
                return ResourceManager.GetString("Pattern", resourceCulture);
            }
        }

        public static string Patternsizemm {
            get {
                return ResourceManager.GetString("Patternsizemm", resourceCulture);
            }
        }

        public static string Pbracketed {
            get {
                return ResourceManager.GetString("Pbracketed", resourceCulture);
            }
        }

        public static string Pen {
            get {
                return ResourceManager.GetString("Pen", resourceCulture);
            }
        }

        public static string PenConflict {
            get {
                return ResourceManager.GetString("PenConflict", resourceCulture);
            }
        }

        public static string Penholder0ofholder1 {
            get {
                return ResourceManager.GetString("Penholder0ofholder1", resourceCulture);
            }
        }

        public static string Penlaserpower {
            get {
                return ResourceManager.GetString("Penlaserpower", resourceCulture);
            }
        }

        public static string PenNumber {
            get {
                return ResourceManager.GetString("PenNumber", resourceCulture);
            }
        }

        public static string PenParameter {
            get {
                return ResourceManager.GetString("PenParameter", resourceCulture);
            }
        }

        public static string Pens {
            get {
                return ResourceManager.GetString("Pens", resourceCulture);
            }
        }

        public static string Pensavingoption {
            get {
                return ResourceManager.GetString("Pensavingoption", resourceCulture);
            }
        }

        public static string Pensbasepenset {
            get {
                return ResourceManager.GetString("Pensbasepenset", resourceCulture);
            }
        }

        public static string Penset {
            get {
                return ResourceManager.GetString("Penset", resourceCulture);
            }
        }

        public static string Pensetsetting {
            get {
                return ResourceManager.GetString("Pensetsetting", resourceCulture);
            }
        }

        public static string PensTitle {
            get {
                return ResourceManager.GetString("PensTitle", resourceCulture);
            }
        }

        public static string Performance {
            get {
                return ResourceManager.GetString("Performance", resourceCulture);
            }
        }

        public static string Period {
            get {
                return ResourceManager.GetString("Period", resourceCulture);
            }
        }

        public static string Permissions {
            get {
                return ResourceManager.GetString("Permissions", resourceCulture);
            }
        }

        public static string Permissionstooltip {
            get {
                return ResourceManager.GetString("Permissionstooltip", resourceCulture);
            }
        }

        public static string Phase {
            get {
                return ResourceManager.GetString("Phase", resourceCulture);
            }
        }

        public static string Picking {
            get {
                return ResourceManager.GetString("Picking", resourceCulture);
            }
        }

        public static string PickingClearBackground {
            get {
                return ResourceManager.GetString("PickingClearBackground", resourceCulture);
            }
        }

        public static string PickingPreserveBackground {
            get {
                return ResourceManager.GetString("PickingPreserveBackground", resourceCulture);
            }
        }

        public static string PickingSelectedContours {
            get {
                return ResourceManager.GetString("PickingSelectedContours", resourceCulture);
            }
        }

        public static string PickingSelectedObjects {
            get {
                return ResourceManager.GetString("PickingSelectedObjects", resourceCulture);
            }
        }

        public static string PickingSize10x10 {
            get {
                return ResourceManager.GetString("PickingSize10x10", resourceCulture);
            }
        }

        public static string PickingSize1x1 {
            get {
                return ResourceManager.GetString("PickingSize1x1", resourceCulture);
            }
        }

        public static string PickingSize25x25 {
            get {
                return ResourceManager.GetString("PickingSize25x25", resourceCulture);
            }
        }

        public static string PickingSize3x3 {
            get {
                return ResourceManager.GetString("PickingSize3x3", resourceCulture);
            }
        }

        public static string PickingSize50x50 {
            get {
                return ResourceManager.GetString("PickingSize50x50", resourceCulture);
            }
        }

        public static string PickingSize5x5 {
            get {
                return ResourceManager.GetString("PickingSize5x5", resourceCulture);
            }
        }

        public static string PickingSizeRectangle {
            get {
                return ResourceManager.GetString("PickingSizeRectangle", resourceCulture);
            }
        }

        public static string PickingSizeRectangleAndSaveFile {
            get {
                return ResourceManager.GetString("PickingSizeRectangleAndSaveFile", resourceCulture);
            }
        }

        public static string PickingTooltip {
            get {
                return ResourceManager.GetString("PickingTooltip", resourceCulture);
            }
        }

        public static string Pinselectedpensmakeallvalueslocalbold {
            get {
                return ResourceManager.GetString("Pinselectedpensmakeallvalueslocalbold", resourceCulture);
            }
        }

        public static string Pitches {
            get {
                return ResourceManager.GetString("Pitches", resourceCulture);
            }
        }

        public static string Pitchmm {
            get {
                return ResourceManager.GetString("Pitchmm", resourceCulture);
            }
        }

        public static string Pleaseincludeascancontroller {
            get {
                return ResourceManager.GetString("Pleaseincludeascancontroller", resourceCulture);
            }
        }

        public static string Plugins {
            get {
                return ResourceManager.GetString("Plugins", resourceCulture);
            }
        }

        public static string PluralExtensionSE {
            get {
                return ResourceManager.GetString("PluralExtensionSE", resourceCulture);
            }
        }

        public static string PluralExtensionSN {
            get {
                return ResourceManager.GetString("PluralExtensionSN", resourceCulture);
            }
        }

        public static string Point {
            get {
                return ResourceManager.GetString("Point", resourceCulture);
            }
        }

        public static string Points {
            get {
                return ResourceManager.GetString("Points", resourceCulture);
            }
        }

        public static string Polydelayµs {
            get {
                return ResourceManager.GetString("Polydelayµs", resourceCulture);
            }
        }

        public static string PolyDelayAbbr {
            get {
                return ResourceManager.GetString("PolyDelayAbbr", resourceCulture);
            }
        }

        public static string PolylinePoints {
            get {
                return ResourceManager.GetString("PolylinePoints", resourceCulture);
            }
        }

        public static string Polylines {
            get {
                return ResourceManager.GetString("Polylines", resourceCulture);
            }
        }

        public static string PolylinesTooltip {
            get {
                return ResourceManager.GetString("PolylinesTooltip", resourceCulture);
            }
        }

        public static string PolylinesTooltip2 {
            get {
                return ResourceManager.GetString("PolylinesTooltip2", resourceCulture);
            }
        }

        public static string PolylinesTooltip3 {
            get {
                return ResourceManager.GetString("PolylinesTooltip3", resourceCulture);
            }
        }

        public static string PolylinesTooltip4 {
            get {
                return ResourceManager.GetString("PolylinesTooltip4", resourceCulture);
            }
        }

        public static string PolylinesTooltip5 {
            get {
                return ResourceManager.GetString("PolylinesTooltip5", resourceCulture);
            }
        }

        public static string Port {
            get {
                return ResourceManager.GetString("Port", resourceCulture);
            }
        }

        public static string PortTooltip {
            get {
                return ResourceManager.GetString("PortTooltip", resourceCulture);
            }
        }

        public static string Position {
            get {
                return ResourceManager.GetString("Position", resourceCulture);
            }
        }

        public static string Positiondecoders {
            get {
                return ResourceManager.GetString("Positiondecoders", resourceCulture);
            }
        }

        public static string Positioning {
            get {
                return ResourceManager.GetString("Positioning", resourceCulture);
            }
        }

        public static string PositionMm {
            get {
                return ResourceManager.GetString("PositionMm", resourceCulture);
            }
        }

        public static string PositionTooltip {
            get {
                return ResourceManager.GetString("PositionTooltip", resourceCulture);
            }
        }

        public static string Power {
            get {
                return ResourceManager.GetString("Power", resourceCulture);
            }
        }

        public static string Power_ {
            get {
                return ResourceManager.GetString("Power_", resourceCulture);
            }
        }

        public static string Power___ {
            get {
                return ResourceManager.GetString("Power___", resourceCulture);
            }
        }

        public static string Powerchangedistancemm {
            get {
                return ResourceManager.GetString("Powerchangedistancemm", resourceCulture);
            }
        }

        public static string Powerchangetimeµs {
            get {
                return ResourceManager.GetString("Powerchangetimeµs", resourceCulture);
            }
        }

        public static string Powercorrection {
            get {
                return ResourceManager.GetString("Powercorrection", resourceCulture);
            }
        }

        public static string PowerCorrectionAbbr {
            get {
                return ResourceManager.GetString("PowerCorrectionAbbr", resourceCulture);
            }
        }

        public static string Powermappingcharthint {
            get {
                return ResourceManager.GetString("Powermappingcharthint", resourceCulture);
            }
        }

        public static string Powerpercent {
            get {
                return ResourceManager.GetString("Powerpercent", resourceCulture);
            }
        }

        public static string Powerscale {
            get {
                return ResourceManager.GetString("Powerscale", resourceCulture);
            }
        }

        public static string Preferences {
            get {
                return ResourceManager.GetString("Preferences", resourceCulture);
            }
        }

        public static string Preferencesandpens {
            get {
                return ResourceManager.GetString("Preferencesandpens", resourceCulture);
            }
        }
        
        public static string Preferencespensanderrorhandling {
            get {
                return ResourceManager.GetString("Preferencespensanderrorhandling", resourceCulture);
            }
        }

        public static string Preferencespensanderrorhandlingtooltip {
            get {
                return ResourceManager.GetString("Preferencespensanderrorhandlingtooltip", resourceCulture);
            }
        }

        public static string Preset {
            get {
                return ResourceManager.GetString("Preset", resourceCulture);
            }
        }

        public static string PresetsEllipsis {
            get {
                return ResourceManager.GetString("PresetsEllipsis", resourceCulture);
            }
        }

        public static string Previewf8 {
            get {
                return ResourceManager.GetString("Previewf8", resourceCulture);
            }
        }

        public static string PreviewMode {
            get {
                return ResourceManager.GetString("PreviewMode", resourceCulture);
            }
        }

        public static string Previewobjects {
            get {
                return ResourceManager.GetString("Previewobjects", resourceCulture);
            }
        }

        public static string PreviewObjectsOfActiveJob {
            get {
                return ResourceManager.GetString("PreviewObjectsOfActiveJob", resourceCulture);
            }
        }

        public static string Previewspeedrange {
            get {
                return ResourceManager.GetString("Previewspeedrange", resourceCulture);
            }
        }

        public static string Processadjustment {
            get {
                return ResourceManager.GetString("Processadjustment", resourceCulture);
            }
        }
    }
}
