namespace OBNELIN.Marker.GUI.Common.Properties {
    using System;
    
    
    public partial class GUIResources {
        
        public static string HomePositionTooltip {
            get {
                return ResourceManager.GetString("HomePositionTooltip", resourceCulture);
            }
        }
        
        public static string Horizontal {
            get {
                return ResourceManager.GetString("Horizontal", resourceCulture);
            }
        }
        
        public static string HostInfo {
            get {
                return ResourceManager.GetString("HostInfo", resourceCulture);
            }
        }
        
        public static string HostName {
            get {
                return ResourceManager.GetString("HostName", resourceCulture);
            }
        }
        
        public static string Id {
            get {
                return ResourceManager.GetString("Id", resourceCulture);
            }
        }
        
        public static string IdleTimeMinutes {
            get {
                return ResourceManager.GetString("IdleTimeMinutes", resourceCulture);
            }
        }
        
        public static string Ifactivatedalljobelementsarecheckediftheyarefullorpartlyoutofscanfieldsoroutoftheworkspace {
            get {
                return ResourceManager.GetString("Ifactivatedalljobelementsarecheckediftheyarefullorpartlyoutofscanfieldsoroutoftheworkspace", resourceCulture);
            }
        }
        
        public static string Ifactivatedallpathsinalljobelementsarecheckediftheyareclosed {
            get {
                return ResourceManager.GetString("Ifactivatedallpathsinalljobelementsarecheckediftheyareclosed", resourceCulture);
            }
        }
        
        public static string Ifactivateditischeckedifajobelementslaserpensettingseglaserfrequencyareoutofrange {
            get {
                return ResourceManager.GetString("Ifactivateditischeckedifajobelementslaserpensettingseglaserfrequencyareoutofrange", resourceCulture);
            }
        }
        
        public static string Ifactivateditischeckedifajobelementsrampingpensettingsarefullfillablewithrespecttoitssizeorscantime {
            get {
                return ResourceManager.GetString("Ifactivateditischeckedifajobelementsrampingpensettingsarefullfillablewithrespecttoitssizeorscantime", resourceCulture);
            }
        }
        
        public static string Ifactivateditischeckedifajobelementsscannerpensettingsiethespeedareoutofrange {
            get {
                return ResourceManager.GetString("Ifactivateditischeckedifajobelementsscannerpensettingsiethespeedareoutofrange", resourceCulture);
            }
        }
        
        public static string Ifactivatedthemotfsettingsofthejobarevalidated {
            get {
                return ResourceManager.GetString("Ifactivatedthemotfsettingsofthejobarevalidated", resourceCulture);
            }
        }
        
        public static string Ifthechangeofheadingbetweensuccessivemarkvectorsislessthanthisvaluex0atheextensionsandthejumpvectorwillbesuppressed {
            get {
                return ResourceManager.GetString("Ifthechangeofheadingbetweensuccessivemarkvectorsislessthanthisvaluex0atheextensionsandthejumpvectorwillbesuppressed", resourceCulture);
            }
        }
        
        public static string Ifyouliketochangethedefaultvaluesinsteadeditthepenoftheparent {
            get {
                return ResourceManager.GetString("Ifyouliketochangethedefaultvaluesinsteadeditthepenoftheparent", resourceCulture);
            }
        }
        
        public static string IgnoreBinning {
            get {
                return ResourceManager.GetString("IgnoreBinning", resourceCulture);
            }
        }
        
        public static string IlluminationControllersHeader {
            get {
                return ResourceManager.GetString("IlluminationControllersHeader", resourceCulture);
            }
        }
        
        public static string IlluminationTitle {
            get {
                return ResourceManager.GetString("IlluminationTitle", resourceCulture);
            }
        }
        
        public static string ImageDownScaleFactor {
            get {
                return ResourceManager.GetString("ImageDownScaleFactor", resourceCulture);
            }
        }
        
        public static string ImageDownScaleFactorTooltip {
            get {
                return ResourceManager.GetString("ImageDownScaleFactorTooltip", resourceCulture);
            }
        }
        
        public static string Import {
            get {
                return ResourceManager.GetString("Import", resourceCulture);
            }
        }
        
        public static string Importedsettingsarenewerthancurrentversion {
            get {
                return ResourceManager.GetString("Importedsettingsarenewerthancurrentversion", resourceCulture);
            }
        }
        
        public static string Importedsettingswillbeactiveafterapplicationrestart {
            get {
                return ResourceManager.GetString("Importedsettingswillbeactiveafterapplicationrestart", resourceCulture);
            }
        }
        
        public static string Importexportsettings {
            get {
                return ResourceManager.GetString("Importexportsettings", resourceCulture);
            }
        }
        
        public static string ImportPF {
            get {
                return ResourceManager.GetString("ImportPF", resourceCulture);
            }
        }
        
        public static string Importpresetsandhistory {
            get {
                return ResourceManager.GetString("Importpresetsandhistory", resourceCulture);
            }
        }
        
        public static string Importpresetsandhistorytooltip {
            get {
                return ResourceManager.GetString("Importpresetsandhistorytooltip", resourceCulture);
            }
        }
        
        public static string ImportTitle {
            get {
                return ResourceManager.GetString("ImportTitle", resourceCulture);
            }
        }
        
        public static string Inbound {
            get {
                return ResourceManager.GetString("Inbound", resourceCulture);
            }
        }
        
        public static string Includefilling {
            get {
                return ResourceManager.GetString("Includefilling", resourceCulture);
            }
        }
        
        public static string Includetransformation {
            get {
                return ResourceManager.GetString("Includetransformation", resourceCulture);
            }
        }
        
        public static string Increasesize {
            get {
                return ResourceManager.GetString("Increasesize", resourceCulture);
            }
        }
        
        public static string Index {
            get {
                return ResourceManager.GetString("Index", resourceCulture);
            }
        }
        
        public static string Info {
            get {
                return ResourceManager.GetString("Info", resourceCulture);
            }
        }
        
        public static string Initialization {
            get {
                return ResourceManager.GetString("Initialization", resourceCulture);
            }
        }
        
        public static string Initialpower {
            get {
                return ResourceManager.GetString("Initialpower", resourceCulture);
            }
        }
        
        public static string Insertdongleorgeneratealicencerequesttogenerateacontainer {
            get {
                return ResourceManager.GetString("Insertdongleorgeneratealicencerequesttogenerateacontainer", resourceCulture);
            }
        }
        
        public static string Intensity {
            get {
                return ResourceManager.GetString("Intensity", resourceCulture);
            }
        }
        
        public static string InvalidSelection {
            get {
                return ResourceManager.GetString("InvalidSelection", resourceCulture);
            }
        }

        public static string InvalidSettings {
            get {
                return ResourceManager.GetString("InvalidSettings", resourceCulture);
            }
        }

        public static string IoController {
            get {
                return ResourceManager.GetString("IoController", resourceCulture);
            }
        }
        
        public static string Iocontrollers {
            get {
                return ResourceManager.GetString("Iocontrollers", resourceCulture);
            }
        }
        
        public static string IPAddress {
            get {
                return ResourceManager.GetString("IPAddress", resourceCulture);
            }
        }
        
        public static string IpAddressNotFound {
            get {
                return ResourceManager.GetString("IpAddressNotFound", resourceCulture);
            }
        }
        
        public static string IPAddressTooltip {
            get {
                return ResourceManager.GetString("IPAddressTooltip", resourceCulture);
            }
        }
        
        public static string Isusedforanotherobjectsfilling {
            get {
                return ResourceManager.GetString("Isusedforanotherobjectsfilling", resourceCulture);
            }
        }
        
        public static string Isusedforanotherobjectsoutline {
            get {
                return ResourceManager.GetString("Isusedforanotherobjectsoutline", resourceCulture);
            }
        }
        
        public static string Isusedforfilling {
            get {
                return ResourceManager.GetString("Isusedforfilling", resourceCulture);
            }
        }
        
        public static string Isusedforoutline {
            get {
                return ResourceManager.GetString("Isusedforoutline", resourceCulture);
            }
        }
        
        public static string Job {
            get {
                return ResourceManager.GetString("Job", resourceCulture);
            }
        }
        
        public static string JobElement {
            get {
                return ResourceManager.GetString("JobElement", resourceCulture);
            }
        }
        
        public static string JobExecution {
            get {
                return ResourceManager.GetString("JobExecution", resourceCulture);
            }
        }
        
        public static string Jobholder0settings {
            get {
                return ResourceManager.GetString("Jobholder0settings", resourceCulture);
            }
        }
        
        public static string Jobname {
            get {
                return ResourceManager.GetString("Jobname", resourceCulture);
            }
        }
        
        public static string Joboverview {
            get {
                return ResourceManager.GetString("Joboverview", resourceCulture);
            }
        }
        
        public static string JobPresets {
            get {
                return ResourceManager.GetString("JobPresets", resourceCulture);
            }
        }
        
        public static string JobSelection {
            get {
                return ResourceManager.GetString("JobSelection", resourceCulture);
            }
        }
        
        public static string Jobsvalidationresults {
            get {
                return ResourceManager.GetString("Jobsvalidationresults", resourceCulture);
            }
        }
        
        public static string JobTemplate {
            get {
                return ResourceManager.GetString("JobTemplate", resourceCulture);
            }
        }
        
        public static string JobTemplateFileName {
            get {
                return ResourceManager.GetString("JobTemplateFileName", resourceCulture);
            }
        }
        
        public static string JobTemplateTooltip {
            get {
                return ResourceManager.GetString("JobTemplateTooltip", resourceCulture);
            }
        }
        
        public static string JobTitle {
            get {
                return ResourceManager.GetString("JobTitle", resourceCulture);
            }
        }
        
        public static string Jobvalidation {
            get {
                return ResourceManager.GetString("Jobvalidation", resourceCulture);
            }
        }
        
        public static string Jointype {
            get {
                return ResourceManager.GetString("Jointype", resourceCulture);
            }
        }
        
        public static string Jumpdelayµs {
            get {
                return ResourceManager.GetString("Jumpdelayµs", resourceCulture);
            }
        }
        
        public static string JumpDelayAbbr {
            get {
                return ResourceManager.GetString("JumpDelayAbbr", resourceCulture);
            }
        }

        public static string Jumplengthlimitµm {
            get {
                return ResourceManager.GetString("Jumplengthlimitµm", resourceCulture);
            }
        }

        public static string JumpLengthLimitAbbr {
            get {
                return ResourceManager.GetString("JumpLengthLimitAbbr", resourceCulture);
            }
        }

        public static string Jumpspeed {
            get {
                return ResourceManager.GetString("Jumpspeed", resourceCulture);
            }
        }
        
        public static string Jumpspeed2 {
            get {
                return ResourceManager.GetString("Jumpspeed2", resourceCulture);
            }
        }
        
        public static string JumpSpeedAbbr {
            get {
                return ResourceManager.GetString("JumpSpeedAbbr", resourceCulture);
            }
        }
        
        public static string Jumptimings {
            get {
                return ResourceManager.GetString("Jumptimings", resourceCulture);
            }
        }
        
        public static string Jumptrajectoriesmm {
            get {
                return ResourceManager.GetString("Jumptrajectoriesmm", resourceCulture);
            }
        }
        
        public static string JumpVectorLimit {
            get {
                return ResourceManager.GetString("JumpVectorLimit", resourceCulture);
            }
        }
        
        public static string JumpVectorLimitTT {
            get {
                return ResourceManager.GetString("JumpVectorLimitTT", resourceCulture);
            }
        }
        
        public static string Jumpvectors {
            get {
                return ResourceManager.GetString("Jumpvectors", resourceCulture);
            }
        }
        
        public static string Jumpvectorsinpencolor {
            get {
                return ResourceManager.GetString("Jumpvectorsinpencolor", resourceCulture);
            }
        }
        
        public static string Keeppenholder0inthetargetpensetandaddtheclipboardasanewpeninthetargetpenset {
            get {
                return ResourceManager.GetString("Keeppenholder0inthetargetpensetandaddtheclipboardasanewpeninthetargetpenset", resourceCulture);
            }
        }
        
        public static string Key {
            get {
                return ResourceManager.GetString("Key", resourceCulture);
            }
        }
        
        public static string Keyboardnudgemm {
            get {
                return ResourceManager.GetString("Keyboardnudgemm", resourceCulture);
            }
        }
        
        public static string Khz {
            get {
                return ResourceManager.GetString("Khz", resourceCulture);
            }
        }
        
        public static string Language {
            get {
                return ResourceManager.GetString("Language", resourceCulture);
            }
        }
        
        public static string Languagewillbechangedafterarestartoftheapplicationrestartnow {
            get {
                return ResourceManager.GetString("Languagewillbechangedafterarestartoftheapplicationrestartnow", resourceCulture);
            }
        }
        
        public static string Laser {
            get {
                return ResourceManager.GetString("Laser", resourceCulture);
            }
        }
        
        public static string LaserAlarmWarning {
            get {
                return ResourceManager.GetString("LaserAlarmWarning", resourceCulture);
            }
        }
        
        public static string Lasercontrollers {
            get {
                return ResourceManager.GetString("Lasercontrollers", resourceCulture);
            }
        }
        
        public static string LasercontrollersHeader {
            get {
                return ResourceManager.GetString("LasercontrollersHeader", resourceCulture);
            }
        }
        
        public static string Laserdiagnostics {
            get {
                return ResourceManager.GetString("Laserdiagnostics", resourceCulture);
            }
        }
        
        public static string LaserdiagnosticsTitle {
            get {
                return ResourceManager.GetString("LaserdiagnosticsTitle", resourceCulture);
            }
        }
        
        public static string LaserFrequencyAbbr {
            get {
                return ResourceManager.GetString("LaserFrequencyAbbr", resourceCulture);
            }
        }
        
        public static string Laserfrequencykhz {
            get {
                return ResourceManager.GetString("Laserfrequencykhz", resourceCulture);
            }
        }
        
        public static string Lasermode {
            get {
                return ResourceManager.GetString("Lasermode", resourceCulture);
            }
        }
        
        public static string LaserModeAbbr {
            get {
                return ResourceManager.GetString("LaserModeAbbr", resourceCulture);
            }
        }
        
        public static string LaserNotInitializedWarning {
            get {
                return ResourceManager.GetString("LaserNotInitializedWarning", resourceCulture);
            }
        }
        
        public static string Laseroffdelayµs2 {
            get {
                return ResourceManager.GetString("Laseroffdelayµs2", resourceCulture);
            }
        }
        
        public static string LaserOffDelayAbbr {
            get {
                return ResourceManager.GetString("LaserOffDelayAbbr", resourceCulture);
            }
        }
        
        public static string Laseroffdelaythatisusedforskywritingthiswillbeusedforallmarkingvectorsx0athatuseskywritinginsteadoflaseroffdelayinthelasergroup {
            get {
                return ResourceManager.GetString("Laseroffdelaythatisusedforskywritingthiswillbeusedforallmarkingvectorsx0athatuseskywritinginsteadoflaseroffdelayinthelasergroup", resourceCulture);
            }
        }
        
        public static string LaserOffTT {
            get {
                return ResourceManager.GetString("LaserOffTT", resourceCulture);
            }
        }
        
        public static string Laserondelayµs2 {
            get {
                return ResourceManager.GetString("Laserondelayµs2", resourceCulture);
            }
        }
        
        public static string LaserOnDelayAbbr {
            get {
                return ResourceManager.GetString("LaserOnDelayAbbr", resourceCulture);
            }
        }
        
        public static string Laserondelaythatisusedforskywritingthiswillbeusedforallmarkingvectorsx0athatuseskywritinginsteadoflaserondelayinthelasergroup {
            get {
                return ResourceManager.GetString("Laserondelaythatisusedforskywritingthiswillbeusedforallmarkingvectorsx0athatuseskywritinginsteadoflaserondelayinthelasergroup", resourceCulture);
            }
        }
        
        public static string LaserOnTT {
            get {
                return ResourceManager.GetString("LaserOnTT", resourceCulture);
            }
        }
        
        public static string Laserpower {
            get {
                return ResourceManager.GetString("Laserpower", resourceCulture);
            }
        }
        
        public static string LaserPowerAbbr {
            get {
                return ResourceManager.GetString("LaserPowerAbbr", resourceCulture);
            }
        }
        
        public static string Layer {
            get {
                return ResourceManager.GetString("Layer", resourceCulture);
            }
        }
        
        public static string Layers {
            get {
                return ResourceManager.GetString("Layers", resourceCulture);
            }
        }
        
        public static string LayersByNameAscending {
            get {
                return ResourceManager.GetString("LayersByNameAscending", resourceCulture);
            }
        }
        
        public static string LayersByNameDescending {
            get {
                return ResourceManager.GetString("LayersByNameDescending", resourceCulture);
            }
        }
        
        public static string LayersTooltip {
            get {
                return ResourceManager.GetString("LayersTooltip", resourceCulture);
            }
        }
        
        public static string Layout {
            get {
                return ResourceManager.GetString("Layout", resourceCulture);
            }
        }
        
        public static string LayoutPF {
            get {
                return ResourceManager.GetString("LayoutPF", resourceCulture);
            }
        }
        
        public static string Length {
            get {
                return ResourceManager.GetString("Length", resourceCulture);
            }
        }
        
        public static string Levels {
            get {
                return ResourceManager.GetString("Levels", resourceCulture);
            }
        }
        
        public static string Librarypensets {
            get {
                return ResourceManager.GetString("Librarypensets", resourceCulture);
            }
        }
        
        public static string Librarypensetsconfiguration {
            get {
                return ResourceManager.GetString("Librarypensetsconfiguration", resourceCulture);
            }
        }
        
        public static string Licence {
            get {
                return ResourceManager.GetString("Licence", resourceCulture);
            }
        }
        
        public static string LicenseProduct {
            get {
                return ResourceManager.GetString("LicenseProduct", resourceCulture);
            }
        }
        
        public static string Linear {
            get {
                return ResourceManager.GetString("Linear", resourceCulture);
            }
        }
        
        public static string Linelength {
            get {
                return ResourceManager.GetString("Linelength", resourceCulture);
            }
        }
        
        public static string Lines {
            get {
                return ResourceManager.GetString("Lines", resourceCulture);
            }
        }
        
        public static string Lineseparation {
            get {
                return ResourceManager.GetString("Lineseparation", resourceCulture);
            }
        }
        
        public static string Linespolylinesby {
            get {
                return ResourceManager.GetString("Linespolylinesby", resourceCulture);
            }
        }
        
        public static string LinesTooltip {
            get {
                return ResourceManager.GetString("LinesTooltip", resourceCulture);
            }
        }
        
        public static string LinesTooltip2 {
            get {
                return ResourceManager.GetString("LinesTooltip2", resourceCulture);
            }
        }
        
        public static string LinesTooltip3 {
            get {
                return ResourceManager.GetString("LinesTooltip3", resourceCulture);
            }
        }
        
        public static string LinesTooltip4 {
            get {
                return ResourceManager.GetString("LinesTooltip4", resourceCulture);
            }
        }
        
        public static string Link {
            get {
                return ResourceManager.GetString("Link", resourceCulture);
            }
        }
        
        public static string ListeningSocket {
            get {
                return ResourceManager.GetString("ListeningSocket", resourceCulture);
            }
        }
        
        public static string LiveImageTooltip {
            get {
                return ResourceManager.GetString("LiveImageTooltip", resourceCulture);
            }
        }
        
        public static string LiveView {
            get {
                return ResourceManager.GetString("LiveView", resourceCulture);
            }
        }
        
        public static string LiveViewFullScreen {
            get {
                return ResourceManager.GetString("LiveViewFullScreen", resourceCulture);
            }
        }
        
        public static string LiveViewRotation {
            get {
                return ResourceManager.GetString("LiveViewRotation", resourceCulture);
            }
        }
        
        public static string LiveViewRotationTooltip {
            get {
                return ResourceManager.GetString("LiveViewRotationTooltip", resourceCulture);
            }
        }
        
        public static string Load {
            get {
                return ResourceManager.GetString("Load", resourceCulture);
            }
        }
        
        public static string Loadbitmap {
            get {
                return ResourceManager.GetString("Loadbitmap", resourceCulture);
            }
        }
        
        public static string Loadfillingfromtemplate {
            get {
                return ResourceManager.GetString("Loadfillingfromtemplate", resourceCulture);
            }
        }
        
        public static string LoadLastUsedTilesTooltip {
            get {
                return ResourceManager.GetString("LoadLastUsedTilesTooltip", resourceCulture);
            }
        }
        
        public static string Loadmapping {
            get {
                return ResourceManager.GetString("Loadmapping", resourceCulture);
            }
        }
        
        public static string LoadSavedSettings {
            get {
                return ResourceManager.GetString("LoadSavedSettings", resourceCulture);
            }
        }
        
        public static string LoadTilesTooltip {
            get {
                return ResourceManager.GetString("LoadTilesTooltip", resourceCulture);
            }
        }
        
        public static string Location {
            get {
                return ResourceManager.GetString("Location", resourceCulture);
            }
        }
        
        public static string Locationforsortingmm {
            get {
                return ResourceManager.GetString("Locationforsortingmm", resourceCulture);
            }
        }
        
        public static string Locationmm {
            get {
                return ResourceManager.GetString("Locationmm", resourceCulture);
            }
        }
        
        public static string Lock {
            get {
                return ResourceManager.GetString("Lock", resourceCulture);
            }
        }
        
        public static string LockAll {
            get {
                return ResourceManager.GetString("LockAll", resourceCulture);
            }
        }
        
        public static string Locktheratio {
            get {
                return ResourceManager.GetString("Locktheratio", resourceCulture);
            }
        }
        
        public static string LockUnlock {
            get {
                return ResourceManager.GetString("LockUnlock", resourceCulture);
            }
        }
        
        public static string LockUnlockWorkspace {
            get {
                return ResourceManager.GetString("LockUnlockWorkspace", resourceCulture);
            }
        }
        
        public static string LockWorkspace {
            get {
                return ResourceManager.GetString("LockWorkspace", resourceCulture);
            }
        }
        
        public static string Logarithmic {
            get {
                return ResourceManager.GetString("Logarithmic", resourceCulture);
            }
        }
        
        public static string Logger {
            get {
                return ResourceManager.GetString("Logger", resourceCulture);
            }
        }
        
        public static string Login {
            get {
                return ResourceManager.GetString("Login", resourceCulture);
            }
        }
        
        public static string Logout {
            get {
                return ResourceManager.GetString("Logout", resourceCulture);
            }
        }
        
        public static string Longest {
            get {
                return ResourceManager.GetString("Longest", resourceCulture);
            }
        }
        
        public static string MagneticRange {
            get {
                return ResourceManager.GetString("MagneticRange", resourceCulture);
            }
        }
        
        public static string MagneticRangeTT {
            get {
                return ResourceManager.GetString("MagneticRangeTT", resourceCulture);
            }
        }
        
        public static string Magnification {
            get {
                return ResourceManager.GetString("Magnification", resourceCulture);
            }
        }
        
        public static string Magnificationfactor {
            get {
                return ResourceManager.GetString("Magnificationfactor", resourceCulture);
            }
        }
        
        public static string MagnificationFactorAbbr {
            get {
                return ResourceManager.GetString("MagnificationFactorAbbr", resourceCulture);
            }
        }
        
        public static string Magnificationspeed {
            get {
                return ResourceManager.GetString("Magnificationspeed", resourceCulture);
            }
        }
        
        public static string MagnificationSpeedAbbr {
            get {
                return ResourceManager.GetString("MagnificationSpeedAbbr", resourceCulture);
            }
        }
        
        public static string Main {
            get {
                return ResourceManager.GetString("Main", resourceCulture);
            }
        }
        
        public static string Maintenanceperiod {
            get {
                return ResourceManager.GetString("Maintenanceperiod", resourceCulture);
            }
        }
        
        public static string Makessurethatapathcontainedinanotherpathisorientedintheopposingdirectionusefulforfilling {
            get {
                return ResourceManager.GetString("Makessurethatapathcontainedinanotherpathisorientedintheopposingdirectionusefulforfilling", resourceCulture);
            }
        }
        
        public static string Manual {
            get {
                return ResourceManager.GetString("Manual", resourceCulture);
            }
        }
        
        public static string Markableobjects {
            get {
                return ResourceManager.GetString("Markableobjects", resourceCulture);
            }
        }
        
        public static string Markbidirectionalinsteadofjumpavailableoblyifsorted {
            get {
                return ResourceManager.GetString("Markbidirectionalinsteadofjumpavailableoblyifsorted", resourceCulture);
            }
        }
        
        public static string Markdelayµs {
            get {
                return ResourceManager.GetString("Markdelayµs", resourceCulture);
            }
        }
        
        public static string MarkDelayAbbr {
            get {
                return ResourceManager.GetString("MarkDelayAbbr", resourceCulture);
            }
        }
        
        public static string Markingisstillinprogressabortmarkingwhenexitobrotor {
            get {
                return ResourceManager.GetString("Markingisstillinprogressabortmarkingwhenexitobrotor", resourceCulture);
            }
        }
        
        public static string Markonthefly {
            get {
                return ResourceManager.GetString("Markonthefly", resourceCulture);
            }
        }
        
        public static string Markspeed {
            get {
                return ResourceManager.GetString("Markspeed", resourceCulture);
            }
        }
        
        public static string Markspeed2 {
            get {
                return ResourceManager.GetString("Markspeed2", resourceCulture);
            }
        }
        
        public static string MarkSpeedAbbr {
            get {
                return ResourceManager.GetString("MarkSpeedAbbr", resourceCulture);
            }
        }
        
        public static string Marktimings {
            get {
                return ResourceManager.GetString("Marktimings", resourceCulture);
            }
        }
        
        public static string Marktrajectoriesmm {
            get {
                return ResourceManager.GetString("Marktrajectoriesmm", resourceCulture);
            }
        }
        
        public static string Matrix {
            get {
                return ResourceManager.GetString("Matrix", resourceCulture);
            }
        }
        
        public static string Max {
            get {
                return ResourceManager.GetString("Max", resourceCulture);
            }
        }
        
        public static string Maxbeltspeedms {
            get {
                return ResourceManager.GetString("Maxbeltspeedms", resourceCulture);
            }
        }
        
        public static string Maxmergingangle {
            get {
                return ResourceManager.GetString("Maxmergingangle", resourceCulture);
            }
        }
        
        public static string Maxmergingangletooltip {
            get {
                return ResourceManager.GetString("Maxmergingangletooltip", resourceCulture);
            }
        }
        
        public static string Maxmm {
            get {
                return ResourceManager.GetString("Maxmm", resourceCulture);
            }
        }
        
        public static string MaxPower {
            get {
                return ResourceManager.GetString("MaxPower", resourceCulture);
            }
        }
        
        public static string MaxValue100 {
            get {
                return ResourceManager.GetString("MaxValue100", resourceCulture);
            }
        }
        
        public static string Mbracketed {
            get {
                return ResourceManager.GetString("Mbracketed", resourceCulture);
            }
        }
        
        public static string Meander {
            get {
                return ResourceManager.GetString("Meander", resourceCulture);
            }
        }
        
        public static string Measuredistance {
            get {
                return ResourceManager.GetString("Measuredistance", resourceCulture);
            }
        }
        
        public static string MeasureDistanceTo {
            get {
                return ResourceManager.GetString("MeasureDistanceTo", resourceCulture);
            }
        }
        
        public static string MeasureDistanceToData {
            get {
                return ResourceManager.GetString("MeasureDistanceToData", resourceCulture);
            }
        }
        
        public static string MeasuredistanceTooltip {
            get {
                return ResourceManager.GetString("MeasuredistanceTooltip", resourceCulture);
            }
        }
        
        public static string Measurementmodenotavailable {
            get {
                return ResourceManager.GetString("Measurementmodenotavailable", resourceCulture);
            }
        }
        
        public static string MeasurePositions {
            get {
                return ResourceManager.GetString("MeasurePositions", resourceCulture);
            }
        }
        
        public static string Menubar {
            get {
                return ResourceManager.GetString("Menubar", resourceCulture);
            }
        }
        
        public static string Merge {
            get {
                return ResourceManager.GetString("Merge", resourceCulture);
            }
        }
        
        public static string Mergejoin {
            get {
                return ResourceManager.GetString("Mergejoin", resourceCulture);
            }
        }
        
        public static string Message {
            get {
                return ResourceManager.GetString("Message", resourceCulture);
            }
        }
        
        public static string Mi {
            get {
                return ResourceManager.GetString("Mi", resourceCulture);
            }
        }
        
        public static string MigrateLaserPowerConfiguration {
            get {
                return ResourceManager.GetString("MigrateLaserPowerConfiguration", resourceCulture);
            }
        }
        
        public static string Min {
            get {
                return ResourceManager.GetString("Min", resourceCulture);
            }
        }
        
        public static string Minangle {
            get {
                return ResourceManager.GetString("Minangle", resourceCulture);
            }
        }
        
        public static string MinAngleAbbr {
            get {
                return ResourceManager.GetString("MinAngleAbbr", resourceCulture);
            }
        }
        
        public static string Minimizejumpdistance {
            get {
                return ResourceManager.GetString("Minimizejumpdistance", resourceCulture);
            }
        }
        
        public static string Minimumchangeofheadingthatisdetectedassharpcorner {
            get {
                return ResourceManager.GetString("Minimumchangeofheadingthatisdetectedassharpcorner", resourceCulture);
            }
        }
        
        public static string Minimumnumberofvectorstoactivatebitmapcache {
            get {
                return ResourceManager.GetString("Minimumnumberofvectorstoactivatebitmapcache", resourceCulture);
            }
        }
        
        public static string Minjumpdelayµs {
            get {
                return ResourceManager.GetString("Minjumpdelayµs", resourceCulture);
            }
        }

        public static string MinJumpDelayAbbr {
            get {
                return ResourceManager.GetString("MinJumpDelayAbbr", resourceCulture);
            }
        }

        public static string Minmm {
            get {
                return ResourceManager.GetString("Minmm", resourceCulture);
            }
        }

        public static string MinSegmentWidth {
            get {
                return ResourceManager.GetString("MinSegmentWidth", resourceCulture);
            }
        }

        public static string MinSegmentWidthTT {
            get {
                return ResourceManager.GetString("MinSegmentWidthTT", resourceCulture);
            }
        }

        public static string Missing {
            get {
                return ResourceManager.GetString("Missing", resourceCulture);
            }
        }
        
        public static string Missingcameras {
            get {
                return ResourceManager.GetString("Missingcameras", resourceCulture);
            }
        }
        
        public static string MissingDeviceControllers {
            get {
                return ResourceManager.GetString("MissingDeviceControllers", resourceCulture);
            }
        }
        
        public static string MissingDeviceControllersReassign {
            get {
                return ResourceManager.GetString("MissingDeviceControllersReassign", resourceCulture);
            }
        }
        
        public static string Missingilluminationcontrollers {
            get {
                return ResourceManager.GetString("Missingilluminationcontrollers", resourceCulture);
            }
        }
        
        public static string Missingiocontrollers {
            get {
                return ResourceManager.GetString("Missingiocontrollers", resourceCulture);
            }
        }
        
        public static string MissingLaserControllers {
            get {
                return ResourceManager.GetString("MissingLaserControllers", resourceCulture);
            }
        }
        
        public static string MissingLicense {
            get {
                return ResourceManager.GetString("MissingLicense", resourceCulture);
            }
        }
        
        public static string MissingLicenseMsg {
            get {
                return ResourceManager.GetString("MissingLicenseMsg", resourceCulture);
            }
        }
        
        public static string Missingportmappings {
            get {
                return ResourceManager.GetString("Missingportmappings", resourceCulture);
            }
        }
        
        public static string Missingscancontrollers {
            get {
                return ResourceManager.GetString("Missingscancontrollers", resourceCulture);
            }
        }
        
        public static string Missingserialcontrollers {
            get {
                return ResourceManager.GetString("Missingserialcontrollers", resourceCulture);
            }
        }
        
        public static string MissingWorkspaceConfiguration {
            get {
                return ResourceManager.GetString("MissingWorkspaceConfiguration", resourceCulture);
            }
        }
        
        public static string MissingWorkspaceConfigurationMessage {
            get {
                return ResourceManager.GetString("MissingWorkspaceConfigurationMessage", resourceCulture);
            }
        }
        
        public static string Miterlimit {
            get {
                return ResourceManager.GetString("Miterlimit", resourceCulture);
            }
        }
        
        public static string Mm {
            get {
                return ResourceManager.GetString("Mm", resourceCulture);
            }
        }
        
        public static string Mode {
            get {
                return ResourceManager.GetString("Mode", resourceCulture);
            }
        }
        
        public static string ModifyGuideLine {
            get {
                return ResourceManager.GetString("ModifyGuideLine", resourceCulture);
            }
        }
        
        public static string Morecolors {
            get {
                return ResourceManager.GetString("Morecolors", resourceCulture);
            }
        }
        
        public static string Motf {
            get {
                return ResourceManager.GetString("Motf", resourceCulture);
            }
        }
        
        public static string MOTFMode {
            get {
                return ResourceManager.GetString("MOTFMode", resourceCulture);
            }
        }
    }
}
