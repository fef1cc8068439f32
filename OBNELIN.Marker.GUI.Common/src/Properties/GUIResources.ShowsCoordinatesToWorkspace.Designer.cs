namespace OBNELIN.Marker.GUI.Common.Properties {
    using System;
    
    
    public partial class GUIResources {
        
        public static string Showsthecoordinatesofthecommandsincludingtransformation {
            get {
                return ResourceManager.GetString("Showsthecoordinatesofthecommandsincludingtransformation", resourceCulture);
            }
        }
        
        public static string Showsthelaserscalculatedpulsewidth {
            get {
                return ResourceManager.GetString("Showsthelaserscalculatedpulsewidth", resourceCulture);
            }
        }
        
        public static string Similarcirculararcs {
            get {
                return ResourceManager.GetString("Similarcirculararcs", resourceCulture);
            }
        }
        
        public static string SimilarcirculararcsTooltip {
            get {
                return ResourceManager.GetString("SimilarcirculararcsTooltip", resourceCulture);
            }
        }
        
        public static string Simmerpower {
            get {
                return ResourceManager.GetString("Simmerpower", resourceCulture);
            }
        }
        
        public static string SimmerPowerAbbr {
            get {
                return ResourceManager.GetString("SimmerPowerAbbr", resourceCulture);
            }
        }
        
        public static string Singlepen {
            get {
                return ResourceManager.GetString("Singlepen", resourceCulture);
            }
        }
        
        public static string SinglepenTooltip {
            get {
                return ResourceManager.GetString("SinglepenTooltip", resourceCulture);
            }
        }
        
        public static string Size {
            get {
                return ResourceManager.GetString("Size", resourceCulture);
            }
        }
        
        public static string Sizemm {
            get {
                return ResourceManager.GetString("Sizemm", resourceCulture);
            }
        }
        
        public static string Sizeofthetoolbaricons {
            get {
                return ResourceManager.GetString("Sizeofthetoolbaricons", resourceCulture);
            }
        }
        
        public static string Skip {
            get {
                return ResourceManager.GetString("Skip", resourceCulture);
            }
        }
        
        public static string Skywriting {
            get {
                return ResourceManager.GetString("Skywriting", resourceCulture);
            }
        }
        
        public static string SkyWritingLaserOffDelayAbbr {
            get {
                return ResourceManager.GetString("SkyWritingLaserOffDelayAbbr", resourceCulture);
            }
        }
        
        public static string SkyWritingLaserOnDelayAbbr {
            get {
                return ResourceManager.GetString("SkyWritingLaserOnDelayAbbr", resourceCulture);
            }
        }
        
        public static string SkywritingMode {
            get {
                return ResourceManager.GetString("SkywritingMode", resourceCulture);
            }
        }
        
        public static string SkyWritingModeAbbr {
            get {
                return ResourceManager.GetString("SkyWritingModeAbbr", resourceCulture);
            }
        }
        
        public static string SliceIndex {
            get {
                return ResourceManager.GetString("SliceIndex", resourceCulture);
            }
        }
        
        public static string SliceNavigator {
            get {
                return ResourceManager.GetString("SliceNavigator", resourceCulture);
            }
        }
        
        public static string Slices {
            get {
                return ResourceManager.GetString("Slices", resourceCulture);
            }
        }
        
        public static string Snaptogrid {
            get {
                return ResourceManager.GetString("Snaptogrid", resourceCulture);
            }
        }
        
        public static string Snaptoguidelines {
            get {
                return ResourceManager.GetString("Snaptoguidelines", resourceCulture);
            }
        }
        
        public static string SocketMessages {
            get {
                return ResourceManager.GetString("SocketMessages", resourceCulture);
            }
        }
        
        public static string SocketRemoteExecutor {
            get {
                return ResourceManager.GetString("SocketRemoteExecutor", resourceCulture);
            }
        }
        
        public static string Solid {
            get {
                return ResourceManager.GetString("Solid", resourceCulture);
            }
        }
        
        public static string Somevalueshavechangedfromthedefaultvaluesthevaluesapplyonlytothisspecificlevel {
            get {
                return ResourceManager.GetString("Somevalueshavechangedfromthedefaultvaluesthevaluesapplyonlytothisspecificlevel", resourceCulture);
            }
        }
        
        public static string Sort {
            get {
                return ResourceManager.GetString("Sort", resourceCulture);
            }
        }
        
        public static string SortTooltip {
            get {
                return ResourceManager.GetString("SortTooltip", resourceCulture);
            }
        }
        
        public static string Spacing {
            get {
                return ResourceManager.GetString("Spacing", resourceCulture);
            }
        }
        
        public static string SpacingTT {
            get {
                return ResourceManager.GetString("SpacingTT", resourceCulture);
            }
        }
        
        public static string Speed {
            get {
                return ResourceManager.GetString("Speed", resourceCulture);
            }
        }
        
        public static string Speedscale {
            get {
                return ResourceManager.GetString("Speedscale", resourceCulture);
            }
        }
        
        public static string Spi {
            get {
                return ResourceManager.GetString("Spi", resourceCulture);
            }
        }
        
        public static string Split {
            get {
                return ResourceManager.GetString("Split", resourceCulture);
            }
        }
        
        public static string Splitcommands {
            get {
                return ResourceManager.GetString("Splitcommands", resourceCulture);
            }
        }
        
        public static string SplitcommandsTooltip {
            get {
                return ResourceManager.GetString("SplitcommandsTooltip", resourceCulture);
            }
        }
        
        public static string Splitjobelement {
            get {
                return ResourceManager.GetString("Splitjobelement", resourceCulture);
            }
        }
        
        public static string SplitjobelementTooltip {
            get {
                return ResourceManager.GetString("SplitjobelementTooltip", resourceCulture);
            }
        }
        
        public static string SplitPath {
            get {
                return ResourceManager.GetString("SplitPath", resourceCulture);
            }
        }
        
        public static string SplitPathTooltip {
            get {
                return ResourceManager.GetString("SplitPathTooltip", resourceCulture);
            }
        }
        
        public static string Stacktrace {
            get {
                return ResourceManager.GetString("Stacktrace", resourceCulture);
            }
        }
        
        public static string Standalone {
            get {
                return ResourceManager.GetString("Standalone", resourceCulture);
            }
        }
        
        public static string Standaloneexport {
            get {
                return ResourceManager.GetString("Standaloneexport", resourceCulture);
            }
        }
        
        public static string Standalonetooltip {
            get {
                return ResourceManager.GetString("Standalonetooltip", resourceCulture);
            }
        }
        
        public static string Standard {
            get {
                return ResourceManager.GetString("Standard", resourceCulture);
            }
        }
        
        public static string StartListening {
            get {
                return ResourceManager.GetString("StartListening", resourceCulture);
            }
        }
        
        public static string StartPoint {
            get {
                return ResourceManager.GetString("StartPoint", resourceCulture);
            }
        }
        
        public static string StartPointTT {
            get {
                return ResourceManager.GetString("StartPointTT", resourceCulture);
            }
        }
        
        public static string StartSegments {
            get {
                return ResourceManager.GetString("StartSegments", resourceCulture);
            }
        }
        
        public static string StartSegmentsAbbr {
            get {
                return ResourceManager.GetString("StartSegmentsAbbr", resourceCulture);
            }
        }
        
        public static string StartStopButtonTooltip {
            get {
                return ResourceManager.GetString("StartStopButtonTooltip", resourceCulture);
            }
        }
        
        public static string Startstoplaseremission {
            get {
                return ResourceManager.GetString("Startstoplaseremission", resourceCulture);
            }
        }
        
        public static string StartTimeMs {
            get {
                return ResourceManager.GetString("StartTimeMs", resourceCulture);
            }
        }
        
        public static string Starttrigger {
            get {
                return ResourceManager.GetString("Starttrigger", resourceCulture);
            }
        }
        
        public static string StartValue {
            get {
                return ResourceManager.GetString("StartValue", resourceCulture);
            }
        }
        
        public static string Statistics {
            get {
                return ResourceManager.GetString("Statistics", resourceCulture);
            }
        }
        
        public static string Status {
            get {
                return ResourceManager.GetString("Status", resourceCulture);
            }
        }
        
        public static string Statusbar {
            get {
                return ResourceManager.GetString("Statusbar", resourceCulture);
            }
        }
        
        public static string Stop {
            get {
                return ResourceManager.GetString("Stop", resourceCulture);
            }
        }
        
        public static string StopListening {
            get {
                return ResourceManager.GetString("StopListening", resourceCulture);
            }
        }
        
        public static string Straightcurvesbylines {
            get {
                return ResourceManager.GetString("Straightcurvesbylines", resourceCulture);
            }
        }
        
        public static string StraightcurvesbylinesTooltip {
            get {
                return ResourceManager.GetString("StraightcurvesbylinesTooltip", resourceCulture);
            }
        }
        
        public static string Straightlines {
            get {
                return ResourceManager.GetString("Straightlines", resourceCulture);
            }
        }
        
        public static string StraightlinesTooltip {
            get {
                return ResourceManager.GetString("StraightlinesTooltip", resourceCulture);
            }
        }
        
        public static string Straightpoints {
            get {
                return ResourceManager.GetString("Straightpoints", resourceCulture);
            }
        }
        
        public static string StraightpointsTooltip {
            get {
                return ResourceManager.GetString("StraightpointsTooltip", resourceCulture);
            }
        }
        
        public static string StrokeThickness {
            get {
                return ResourceManager.GetString("StrokeThickness", resourceCulture);
            }
        }
        
        public static string Success {
            get {
                return ResourceManager.GetString("Success", resourceCulture);
            }
        }
        
        public static string SuccessGenerateLicence {
            get {
                return ResourceManager.GetString("SuccessGenerateLicence", resourceCulture);
            }
        }
        
        public static string SuccessUpdateLicence {
            get {
                return ResourceManager.GetString("SuccessUpdateLicence", resourceCulture);
            }
        }
        
        public static string Support {
            get {
                return ResourceManager.GetString("Support", resourceCulture);
            }
        }
        
        public static string Supporteddevices {
            get {
                return ResourceManager.GetString("Supporteddevices", resourceCulture);
            }
        }
        
        public static string Surfaceimport {
            get {
                return ResourceManager.GetString("Surfaceimport", resourceCulture);
            }
        }
        
        public static string Sweepangle {
            get {
                return ResourceManager.GetString("Sweepangle", resourceCulture);
            }
        }
        
        public static string System {
            get {
                return ResourceManager.GetString("System", resourceCulture);
            }
        }
        
        public static string Systemallusers {
            get {
                return ResourceManager.GetString("Systemallusers", resourceCulture);
            }
        }
        
        public static string Target {
            get {
                return ResourceManager.GetString("Target", resourceCulture);
            }
        }
        
        public static string Targetposition {
            get {
                return ResourceManager.GetString("Targetposition", resourceCulture);
            }
        }
        
        public static string Template {
            get {
                return ResourceManager.GetString("Template", resourceCulture);
            }
        }
        
        public static string Templatename {
            get {
                return ResourceManager.GetString("Templatename", resourceCulture);
            }
        }
        
        public static string Templates {
            get {
                return ResourceManager.GetString("Templates", resourceCulture);
            }
        }
        
        public static string Templates2 {
            get {
                return ResourceManager.GetString("Templates2", resourceCulture);
            }
        }
        
        public static string Templatestooltip {
            get {
                return ResourceManager.GetString("Templatestooltip", resourceCulture);
            }
        }
        
        public static string TerminateLoop {
            get {
                return ResourceManager.GetString("TerminateLoop", resourceCulture);
            }
        }
        
        public static string TestString {
            get {
                return ResourceManager.GetString("TestString", resourceCulture);
            }
        }
        
        public static string TextLayer {
            get {
                return ResourceManager.GetString("TextLayer", resourceCulture);
            }
        }
        
        public static string Theapplicationlevelpensetusedasthetemplateforthisjob {
            get {
                return ResourceManager.GetString("Theapplicationlevelpensetusedasthetemplateforthisjob", resourceCulture);
            }
        }
        
        public static string Theconfigurationcannotbeupdatedwhileexecutionisinprogress {
            get {
                return ResourceManager.GetString("Theconfigurationcannotbeupdatedwhileexecutionisinprogress", resourceCulture);
            }
        }
        
        public static string Thedirectoryfortheconfigurationsandthelogs {
            get {
                return ResourceManager.GetString("Thedirectoryfortheconfigurationsandthelogs", resourceCulture);
            }
        }
        
        public static string Theextensiondistanceisindirectlydeterminedbymultiplyingx0atheextensiontimewiththecurrentmarkspeed {
            get {
                return ResourceManager.GetString("Theextensiondistanceisindirectlydeterminedbymultiplyingx0atheextensiontimewiththecurrentmarkspeed", resourceCulture);
            }
        }
        
        public static string Thefollowingjobshavenotbeenuploadedtothecardorareoutofdate {
            get {
                return ResourceManager.GetString("Thefollowingjobshavenotbeenuploadedtothecardorareoutofdate", resourceCulture);
            }
        }
        
        public static string Thenameofthelogfile {
            get {
                return ResourceManager.GetString("Thenameofthelogfile", resourceCulture);
            }
        }
        
        public static string Thereareunsavedjobsshouldthesebesaved {
            get {
                return ResourceManager.GetString("Thereareunsavedjobsshouldthesebesaved", resourceCulture);
            }
        }
        
        public static string Thereisalreadypenholder0inthetargetpenset {
            get {
                return ResourceManager.GetString("Thereisalreadypenholder0inthetargetpenset", resourceCulture);
            }
        }
        
        public static string Thetypesofloginformationinthelogfile {
            get {
                return ResourceManager.GetString("Thetypesofloginformationinthelogfile", resourceCulture);
            }
        }
        
        public static string Thisisthedefaultpenofthispenset {
            get {
                return ResourceManager.GetString("Thisisthedefaultpenofthispenset", resourceCulture);
            }
        }
        
        public static string Thisvaluedetermineshowcloseapointhastobeatalinetobeconsideredaslayingonthelinex0aitisusedwhenremovingstraightpoints {
            get {
                return ResourceManager.GetString("Thisvaluedetermineshowcloseapointhastobeatalinetobeconsideredaslayingonthelinex0aitisusedwhenremovingstraightpoints", resourceCulture);
            }
        }
        
        public static string Thisvaluedetermineshowclosetwopointsorobjectshavetobetoeachothertobeconsideredasbeingatthesamelocation {
            get {
                return ResourceManager.GetString("Thisvaluedetermineshowclosetwopointsorobjectshavetobetoeachothertobeconsideredasbeingatthesamelocation", resourceCulture);
            }
        }
        
        public static string Thisvaluedetermineshowclosetwopointsorobjectshavetobetoeachothertobeconsideredasbeingatthesamelocationx0athevalueisusedonlyforsorting {
            get {
                return ResourceManager.GetString("Thisvaluedetermineshowclosetwopointsorobjectshavetobetoeachothertobeconsideredasbeingatthesamelocationx0athevalueisusedonlyforsorting", resourceCulture);
            }
        }
        
        public static string Thisvaluedetermineshowmanypointswillbeinitiallycreatedifavectorgraphicobjectisconvertedintoapolylinex0ainasecondstepstraightpointsareremovedusingthecollinearitydistance {
            get {
                return ResourceManager.GetString("Thisvaluedetermineshowmanypointswillbeinitiallycreatedifavectorgraphicobjectisconvertedintoapolylinex0ainasecondstepstraightpointsareremovedusingthecollinearitydistance", resourceCulture);
            }
        }
        
        public static string Thisvalueisusedfordetectingcollinearityofvectorsx0atwovectorsaretobeconsideredascollinearifthecrossproductoftheirnormedvectorsislessthanthisvalue {
            get {
                return ResourceManager.GetString("Thisvalueisusedfordetectingcollinearityofvectorsx0atwovectorsaretobeconsideredascollinearifthecrossproductoftheirnormedvectorsislessthanthisvalue", resourceCulture);
            }
        }
        
        public static string ThumbLimit {
            get {
                return ResourceManager.GetString("ThumbLimit", resourceCulture);
            }
        }
        
        public static string ThumbLimitTT {
            get {
                return ResourceManager.GetString("ThumbLimitTT", resourceCulture);
            }
        }
        
        public static string TileAllTooltip {
            get {
                return ResourceManager.GetString("TileAllTooltip", resourceCulture);
            }
        }
        
        public static string Time {
            get {
                return ResourceManager.GetString("Time", resourceCulture);
            }
        }
        
        public static string Timeµs {
            get {
                return ResourceManager.GetString("Timeµs", resourceCulture);
            }
        }
        
        public static string TimeOutToolTip {
            get {
                return ResourceManager.GetString("TimeOutToolTip", resourceCulture);
            }
        }
        
        public static string TimingDiagram {
            get {
                return ResourceManager.GetString("TimingDiagram", resourceCulture);
            }
        }
        
        public static string TitleRemoteInstanceSetttings {
            get {
                return ResourceManager.GetString("TitleRemoteInstanceSetttings", resourceCulture);
            }
        }
        
        public static string ToExctrudedVectorGraphic {
            get {
                return ResourceManager.GetString("ToExctrudedVectorGraphic", resourceCulture);
            }
        }
        
        public static string Togglehighlightsofobjectsusingtheselectedpens {
            get {
                return ResourceManager.GetString("Togglehighlightsofobjectsusingtheselectedpens", resourceCulture);
            }
        }
        
        public static string Togglesthepermissioncheckbetweenthecurrentloggedinwindowsuserandthewindowsuseradministrator {
            get {
                return ResourceManager.GetString("Togglesthepermissioncheckbetweenthecurrentloggedinwindowsuserandthewindowsuseradministrator", resourceCulture);
            }
        }
        
        public static string Tolerances {
            get {
                return ResourceManager.GetString("Tolerances", resourceCulture);
            }
        }
        
        public static string Toolbar {
            get {
                return ResourceManager.GetString("Toolbar", resourceCulture);
            }
        }
        
        public static string Toolbariconsizepixel {
            get {
                return ResourceManager.GetString("Toolbariconsizepixel", resourceCulture);
            }
        }
        
        public static string Tools {
            get {
                return ResourceManager.GetString("Tools", resourceCulture);
            }
        }
        
        public static string ToolTipZoomAlwaysOn {
            get {
                return ResourceManager.GetString("ToolTipZoomAlwaysOn", resourceCulture);
            }
        }
        
        public static string Topside {
            get {
                return ResourceManager.GetString("Topside", resourceCulture);
            }
        }
        
        public static string Total {
            get {
                return ResourceManager.GetString("Total", resourceCulture);
            }
        }
        
        public static string Touchingpaths {
            get {
                return ResourceManager.GetString("Touchingpaths", resourceCulture);
            }
        }
        
        public static string TouchingpathsTooltip {
            get {
                return ResourceManager.GetString("TouchingpathsTooltip", resourceCulture);
            }
        }
        
        public static string Tovectorgraphic {
            get {
                return ResourceManager.GetString("Tovectorgraphic", resourceCulture);
            }
        }
        
        public static string Transformation {
            get {
                return ResourceManager.GetString("Transformation", resourceCulture);
            }
        }
        
        public static string Transformationcommands {
            get {
                return ResourceManager.GetString("Transformationcommands", resourceCulture);
            }
        }
        
        public static string Transformationobject {
            get {
                return ResourceManager.GetString("Transformationobject", resourceCulture);
            }
        }
        
        public static string Transformationobjects {
            get {
                return ResourceManager.GetString("Transformationobjects", resourceCulture);
            }
        }
        
        public static string Transformationpaths {
            get {
                return ResourceManager.GetString("Transformationpaths", resourceCulture);
            }
        }
        
        public static string Transformationtext {
            get {
                return ResourceManager.GetString("Transformationtext", resourceCulture);
            }
        }
        
        public static string TransformedBoundingBoxNotSet {
            get {
                return ResourceManager.GetString("TransformedBoundingBoxNotSet", resourceCulture);
            }
        }
        
        public static string Type {
            get {
                return ResourceManager.GetString("Type", resourceCulture);
            }
        }
        
        public static string Ui {
            get {
                return ResourceManager.GetString("Ui", resourceCulture);
            }
        }
        
        public static string Uilayout {
            get {
                return ResourceManager.GetString("Uilayout", resourceCulture);
            }
        }
        
        public static string Uilayouttooltip {
            get {
                return ResourceManager.GetString("Uilayouttooltip", resourceCulture);
            }
        }
        
        public static string Undo {
            get {
                return ResourceManager.GetString("Undo", resourceCulture);
            }
        }
        
        public static string Undoconfirmation {
            get {
                return ResourceManager.GetString("Undoconfirmation", resourceCulture);
            }
        }
        
        public static string UndoconfirmationMessage {
            get {
                return ResourceManager.GetString("UndoconfirmationMessage", resourceCulture);
            }
        }
        
        public static string UndoconfirmationMessageNo {
            get {
                return ResourceManager.GetString("UndoconfirmationMessageNo", resourceCulture);
            }
        }
        
        public static string UndoconfirmationMessageYes {
            get {
                return ResourceManager.GetString("UndoconfirmationMessageYes", resourceCulture);
            }
        }
        
        public static string Ungroup {
            get {
                return ResourceManager.GetString("Ungroup", resourceCulture);
            }
        }
        
        public static string Unidirectional {
            get {
                return ResourceManager.GetString("Unidirectional", resourceCulture);
            }
        }
        
        public static string Units {
            get {
                return ResourceManager.GetString("Units", resourceCulture);
            }
        }
        
        public static string UnitsForEachCoordinateIs {
            get {
                return ResourceManager.GetString("UnitsForEachCoordinateIs", resourceCulture);
            }
        }
        
        public static string Unknown {
            get {
                return ResourceManager.GetString("Unknown", resourceCulture);
            }
        }
        
        public static string Unlock {
            get {
                return ResourceManager.GetString("Unlock", resourceCulture);
            }
        }
        
        public static string UnlockAll {
            get {
                return ResourceManager.GetString("UnlockAll", resourceCulture);
            }
        }
        
        public static string UnpinPens {
            get {
                return ResourceManager.GetString("UnpinPens", resourceCulture);
            }
        }
        
        public static string Unpinselectedpensrestoreallvaluestodefaults {
            get {
                return ResourceManager.GetString("Unpinselectedpensrestoreallvaluestodefaults", resourceCulture);
            }
        }
        
        public static string Update {
            get {
                return ResourceManager.GetString("Update", resourceCulture);
            }
        }
        
        public static string UpdatedNominalLaserPower {
            get {
                return ResourceManager.GetString("UpdatedNominalLaserPower", resourceCulture);
            }
        }
        
        public static string UpdateNominalPower {
            get {
                return ResourceManager.GetString("UpdateNominalPower", resourceCulture);
            }
        }
        
        public static string Updatestandaloneconfiguration {
            get {
                return ResourceManager.GetString("Updatestandaloneconfiguration", resourceCulture);
            }
        }
        
        public static string UpdateStatistics {
            get {
                return ResourceManager.GetString("UpdateStatistics", resourceCulture);
            }
        }
        
        public static string Updatethebasepensetfromthecurrentsystempenset {
            get {
                return ResourceManager.GetString("Updatethebasepensetfromthecurrentsystempenset", resourceCulture);
            }
        }
        
        public static string Upload {
            get {
                return ResourceManager.GetString("Upload", resourceCulture);
            }
        }
        
        public static string Uploadjobs {
            get {
                return ResourceManager.GetString("Uploadjobs", resourceCulture);
            }
        }
        
        public static string Uploadmissingandoutofdatejobs {
            get {
                return ResourceManager.GetString("Uploadmissingandoutofdatejobs", resourceCulture);
            }
        }
        
        public static string Uploadmissingjobs {
            get {
                return ResourceManager.GetString("Uploadmissingjobs", resourceCulture);
            }
        }
        
        public static string Uploadoutofdatejobs {
            get {
                return ResourceManager.GetString("Uploadoutofdatejobs", resourceCulture);
            }
        }
        
        public static string UploadTimeout {
            get {
                return ResourceManager.GetString("UploadTimeout", resourceCulture);
            }
        }
        
        public static string UploadTimeoutTooltip {
            get {
                return ResourceManager.GetString("UploadTimeoutTooltip", resourceCulture);
            }
        }
        
        public static string Use {
            get {
                return ResourceManager.GetString("Use", resourceCulture);
            }
        }
        
        public static string UseActiveJob {
            get {
                return ResourceManager.GetString("UseActiveJob", resourceCulture);
            }
        }
        
        public static string Useasdefault {
            get {
                return ResourceManager.GetString("Useasdefault", resourceCulture);
            }
        }
        
        public static string Usedpens {
            get {
                return ResourceManager.GetString("Usedpens", resourceCulture);
            }
        }
        
        public static string Usematchingsize {
            get {
                return ResourceManager.GetString("Usematchingsize", resourceCulture);
            }
        }
        
        public static string Usercurrentuser {
            get {
                return ResourceManager.GetString("Usercurrentuser", resourceCulture);
            }
        }
        
        public static string Username {
            get {
                return ResourceManager.GetString("Username", resourceCulture);
            }
        }
        
        public static string Useroffsetandmeasuredoutoffield {
            get {
                return ResourceManager.GetString("Useroffsetandmeasuredoutoffield", resourceCulture);
            }
        }
        
        public static string Userpreferencestooltip {
            get {
                return ResourceManager.GetString("Userpreferencestooltip", resourceCulture);
            }
        }
        
        public static string Users {
            get {
                return ResourceManager.GetString("Users", resourceCulture);
            }
        }
        
        public static string Usesthelinesofthepathsforhitdetectionotherwisetheboundingboxisused {
            get {
                return ResourceManager.GetString("Usesthelinesofthepathsforhitdetectionotherwisetheboundingboxisused", resourceCulture);
            }
        }
        
        public static string Usesystemdefault {
            get {
                return ResourceManager.GetString("Usesystemdefault", resourceCulture);
            }
        }
        
        public static string ValidationDetailedDescription {
            get {
                return ResourceManager.GetString("ValidationDetailedDescription", resourceCulture);
            }
        }
        
        public static string ValidationDisableMonitoring {
            get {
                return ResourceManager.GetString("ValidationDisableMonitoring", resourceCulture);
            }
        }
        
        public static string ValidationPressContinue {
            get {
                return ResourceManager.GetString("ValidationPressContinue", resourceCulture);
            }
        }
        
        public static string ValidationProblemsDetectedConcerning {
            get {
                return ResourceManager.GetString("ValidationProblemsDetectedConcerning", resourceCulture);
            }
        }
        
        public static string ValidationProblemsGeometry {
            get {
                return ResourceManager.GetString("ValidationProblemsGeometry", resourceCulture);
            }
        }
        
        public static string ValidationProblemsLaserSettings {
            get {
                return ResourceManager.GetString("ValidationProblemsLaserSettings", resourceCulture);
            }
        }
        
        public static string ValidationProblemsMotf {
            get {
                return ResourceManager.GetString("ValidationProblemsMotf", resourceCulture);
            }
        }
        
        public static string ValidationProblemsOpenPaths {
            get {
                return ResourceManager.GetString("ValidationProblemsOpenPaths", resourceCulture);
            }
        }
        
        public static string ValidationProblemsRampSettings {
            get {
                return ResourceManager.GetString("ValidationProblemsRampSettings", resourceCulture);
            }
        }
        
        public static string ValidationProblemsScanHeadSettings {
            get {
                return ResourceManager.GetString("ValidationProblemsScanHeadSettings", resourceCulture);
            }
        }
        
        public static string ValidationProblemsWobbleSettings {
            get {
                return ResourceManager.GetString("ValidationProblemsWobbleSettings", resourceCulture);
            }
        }
        
        public static string Value {
            get {
                return ResourceManager.GetString("Value", resourceCulture);
            }
        }
        
        public static string Variablejumpdelay {
            get {
                return ResourceManager.GetString("Variablejumpdelay", resourceCulture);
            }
        }
        
        public static string VariableJumpDelayAbbr {
            get {
                return ResourceManager.GetString("VariableJumpDelayAbbr", resourceCulture);
            }
        }
        
        public static string Variablepolydelay {
            get {
                return ResourceManager.GetString("Variablepolydelay", resourceCulture);
            }
        }
        
        public static string VariablePolyDelayAbbr {
            get {
                return ResourceManager.GetString("VariablePolyDelayAbbr", resourceCulture);
            }
        }
        
        public static string Variables {
            get {
                return ResourceManager.GetString("Variables", resourceCulture);
            }
        }
        
        public static string VaryFilling {
            get {
                return ResourceManager.GetString("VaryFilling", resourceCulture);
            }
        }
        
        public static string VaryPen {
            get {
                return ResourceManager.GetString("VaryPen", resourceCulture);
            }
        }
        
        public static string VectorGraphic {
            get {
                return ResourceManager.GetString("VectorGraphic", resourceCulture);
            }
        }
        
        public static string Vectorgraphicbitmapcache {
            get {
                return ResourceManager.GetString("Vectorgraphicbitmapcache", resourceCulture);
            }
        }
        
        public static string Vectorgraphics {
            get {
                return ResourceManager.GetString("Vectorgraphics", resourceCulture);
            }
        }
        
        public static string Vectorlist {
            get {
                return ResourceManager.GetString("Vectorlist", resourceCulture);
            }
        }
        
        public static string Vectoroptimizations {
            get {
                return ResourceManager.GetString("Vectoroptimizations", resourceCulture);
            }
        }
        
        public static string VectorTipLimit {
            get {
                return ResourceManager.GetString("VectorTipLimit", resourceCulture);
            }
        }
        
        public static string VectorTipLimitTT {
            get {
                return ResourceManager.GetString("VectorTipLimitTT", resourceCulture);
            }
        }
        
        public static string Vectortips {
            get {
                return ResourceManager.GetString("Vectortips", resourceCulture);
            }
        }
        
        public static string Velocitybasedpowercorrection {
            get {
                return ResourceManager.GetString("Velocitybasedpowercorrection", resourceCulture);
            }
        }
        
        public static string Version {
            get {
                return ResourceManager.GetString("Version", resourceCulture);
            }
        }
        
        public static string Vertical {
            get {
                return ResourceManager.GetString("Vertical", resourceCulture);
            }
        }
        
        public static string View {
            get {
                return ResourceManager.GetString("View", resourceCulture);
            }
        }
        
        public static string Visibility {
            get {
                return ResourceManager.GetString("Visibility", resourceCulture);
            }
        }
        
        public static string Warning {
            get {
                return ResourceManager.GetString("Warning", resourceCulture);
            }
        }
        
        public static string Waveform {
            get {
                return ResourceManager.GetString("Waveform", resourceCulture);
            }
        }
        
        public static string WaveFormAbbr {
            get {
                return ResourceManager.GetString("WaveFormAbbr", resourceCulture);
            }
        }
        
        public static string WhenUsingTheSwitchMode {
            get {
                return ResourceManager.GetString("WhenUsingTheSwitchMode", resourceCulture);
            }
        }
        
        public static string Wobble {
            get {
                return ResourceManager.GetString("Wobble", resourceCulture);
            }
        }
        
        public static string WobbleAmplitudeXAbbr {
            get {
                return ResourceManager.GetString("WobbleAmplitudeXAbbr", resourceCulture);
            }
        }
        
        public static string WobbleAmplitudeYAbbr {
            get {
                return ResourceManager.GetString("WobbleAmplitudeYAbbr", resourceCulture);
            }
        }
        
        public static string WobbleCanvasTT {
            get {
                return ResourceManager.GetString("WobbleCanvasTT", resourceCulture);
            }
        }
        
        public static string WobbleFrequencyXAbbr {
            get {
                return ResourceManager.GetString("WobbleFrequencyXAbbr", resourceCulture);
            }
        }
        
        public static string WobbleFrequencyYAbbr {
            get {
                return ResourceManager.GetString("WobbleFrequencyYAbbr", resourceCulture);
            }
        }
        
        public static string Wobblemode {
            get {
                return ResourceManager.GetString("Wobblemode", resourceCulture);
            }
        }
        
        public static string WobbleModeAbbr {
            get {
                return ResourceManager.GetString("WobbleModeAbbr", resourceCulture);
            }
        }
        
        public static string WobblePhaseXAbbr {
            get {
                return ResourceManager.GetString("WobblePhaseXAbbr", resourceCulture);
            }
        }
        
        public static string WobblePhaseYAbbr {
            get {
                return ResourceManager.GetString("WobblePhaseYAbbr", resourceCulture);
            }
        }
        
        public static string Workspace {
            get {
                return ResourceManager.GetString("Workspace", resourceCulture);
            }
        }
        
        public static string WorkspaceConfigNone {
            get {
                return ResourceManager.GetString("WorkspaceConfigNone", resourceCulture);
            }
        }
        
        public static string Workspaceconfiguration {
            get {
                return ResourceManager.GetString("Workspaceconfiguration", resourceCulture);
            }
        }
        
        public static string Workspacedimensions {
            get {
                return ResourceManager.GetString("Workspacedimensions", resourceCulture);
            }
        }
        
        public static string Workspacedimensionstooltip {
            get {
                return ResourceManager.GetString("Workspacedimensionstooltip", resourceCulture);
            }
        }
        
        public static string Workspacemm {
            get {
                return ResourceManager.GetString("Workspacemm", resourceCulture);
            }
        }
    }
}
