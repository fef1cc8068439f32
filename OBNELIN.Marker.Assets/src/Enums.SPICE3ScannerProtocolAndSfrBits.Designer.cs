namespace OBNELIN.Marker.Assets {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    public partial class Enums {
        
        public static string OBNELIN_SPICE3_ScanHeadFormat___RL3_Single4D {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ScanHeadFormat___RL3_Single4D", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ScanHeadFormat___RL3_Single4DX {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ScanHeadFormat___RL3_Single4DX", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ScanHeadFormat___SL2_Dual2D {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ScanHeadFormat___SL2_Dual2D", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ScanHeadFormat___SL2_Single3D {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ScanHeadFormat___SL2_Single3D", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ScanHeadFormat___SL2_Single3DX {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ScanHeadFormat___SL2_Single3DX", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ScanHeadFormat___SL2_Single4D {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ScanHeadFormat___SL2_Single4D", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ScanHeadFormat___SL2_Single4DX {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ScanHeadFormat___SL2_Single4DX", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ScanHeadFormat___XY2_100 {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ScanHeadFormat___XY2_100", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ScannerEnhancedProtocol_CommandCode___DataSourceStorage {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ScannerEnhancedProtocol.CommandCode___DataSourceStorage", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ScannerEnhancedProtocol_CommandCode___SaveSettings {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ScannerEnhancedProtocol.CommandCode___SaveSettings", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ScannerEnhancedProtocol_CommandCode___SelectTuning {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ScannerEnhancedProtocol.CommandCode___SelectTuning", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ScannerEnhancedProtocol_CommandCode___SetDataSource {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ScannerEnhancedProtocol.CommandCode___SetDataSource", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ScannerEnhancedProtocol_CommandCode___SetEchoData {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ScannerEnhancedProtocol.CommandCode___SetEchoData", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ScannerEnhancedProtocol_CommandCode___SetInterpolationTime {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ScannerEnhancedProtocol.CommandCode___SetInterpolationTime", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ScannerEnhancedProtocol_CommandCode___SetMirrorTiltAngle {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ScannerEnhancedProtocol.CommandCode___SetMirrorTiltAngle", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ScannerEnhancedProtocol_CommandCode___SetPositionAcknowledgeLevel {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ScannerEnhancedProtocol.CommandCode___SetPositionAcknowledgeLevel", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ScannerEnhancedProtocol_CommandCode___SetPositionScaleFactor {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ScannerEnhancedProtocol.CommandCode___SetPositionScaleFactor", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ScannerEnhancedProtocol_DataSource___ADCSupplyVoltage {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ScannerEnhancedProtocol.DataSource___ADCSupplyVoltage", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ScannerEnhancedProtocol_DataSource___AnalogSupplyVoltage {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ScannerEnhancedProtocol.DataSource___AnalogSupplyVoltage", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ScannerEnhancedProtocol_DataSource___Aperture {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ScannerEnhancedProtocol.DataSource___Aperture", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ScannerEnhancedProtocol_DataSource___ArticleNumberHigh {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ScannerEnhancedProtocol.DataSource___ArticleNumberHigh", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ScannerEnhancedProtocol_DataSource___ArticleNumberLow {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ScannerEnhancedProtocol.DataSource___ArticleNumberLow", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ScannerEnhancedProtocol_DataSource___CalibrationFactor {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ScannerEnhancedProtocol.DataSource___CalibrationFactor", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ScannerEnhancedProtocol_DataSource___CompatibleStatusWord {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ScannerEnhancedProtocol.DataSource___CompatibleStatusWord", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ScannerEnhancedProtocol_DataSource___CurrentPosition {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ScannerEnhancedProtocol.DataSource___CurrentPosition", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ScannerEnhancedProtocol_DataSource___CurrentVelocity {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ScannerEnhancedProtocol.DataSource___CurrentVelocity", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ScannerEnhancedProtocol_DataSource___DataSourceSelectors {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ScannerEnhancedProtocol.DataSource___DataSourceSelectors", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ScannerEnhancedProtocol_DataSource___DSPCoreVoltage {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ScannerEnhancedProtocol.DataSource___DSPCoreVoltage", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ScannerEnhancedProtocol_DataSource___DSPIOVoltage {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ScannerEnhancedProtocol.DataSource___DSPIOVoltage", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ScannerEnhancedProtocol_DataSource___FirmwareVersion {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ScannerEnhancedProtocol.DataSource___FirmwareVersion", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ScannerEnhancedProtocol_DataSource___GalvoTemperature {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ScannerEnhancedProtocol.DataSource___GalvoTemperature", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ScannerEnhancedProtocol_DataSource___InterpolationTimeConfiguration {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ScannerEnhancedProtocol.DataSource___InterpolationTimeConfiguration", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ScannerEnhancedProtocol_DataSource___MainSupplyVoltage {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ScannerEnhancedProtocol.DataSource___MainSupplyVoltage", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ScannerEnhancedProtocol_DataSource___MirrorTiltAngle {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ScannerEnhancedProtocol.DataSource___MirrorTiltAngle", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ScannerEnhancedProtocol_DataSource___OutputCurrent {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ScannerEnhancedProtocol.DataSource___OutputCurrent", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ScannerEnhancedProtocol_DataSource___PDAGCCurrent {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ScannerEnhancedProtocol.DataSource___PDAGCCurrent", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ScannerEnhancedProtocol_DataSource___PDAGCVoltage {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ScannerEnhancedProtocol.DataSource___PDAGCVoltage", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ScannerEnhancedProtocol_DataSource___PositionAcknowledgeLevel {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ScannerEnhancedProtocol.DataSource___PositionAcknowledgeLevel", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ScannerEnhancedProtocol_DataSource___PositionError {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ScannerEnhancedProtocol.DataSource___PositionError", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ScannerEnhancedProtocol_DataSource___PositionScale {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ScannerEnhancedProtocol.DataSource___PositionScale", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ScannerEnhancedProtocol_DataSource___RelativeHeatingOutput {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ScannerEnhancedProtocol.DataSource___RelativeHeatingOutput", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ScannerEnhancedProtocol_DataSource___RelativeOutputCurrent {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ScannerEnhancedProtocol.DataSource___RelativeOutputCurrent", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ScannerEnhancedProtocol_DataSource___RunningTimeDays {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ScannerEnhancedProtocol.DataSource___RunningTimeDays", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ScannerEnhancedProtocol_DataSource___RunningTimeHours {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ScannerEnhancedProtocol.DataSource___RunningTimeHours", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ScannerEnhancedProtocol_DataSource___RunningTimeMinutes {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ScannerEnhancedProtocol.DataSource___RunningTimeMinutes", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ScannerEnhancedProtocol_DataSource___RunningTimeSeconds {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ScannerEnhancedProtocol.DataSource___RunningTimeSeconds", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ScannerEnhancedProtocol_DataSource___SerialNumberHigh {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ScannerEnhancedProtocol.DataSource___SerialNumberHigh", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ScannerEnhancedProtocol_DataSource___SerialNumberLow {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ScannerEnhancedProtocol.DataSource___SerialNumberLow", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ScannerEnhancedProtocol_DataSource___ServoBoardTemperature {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ScannerEnhancedProtocol.DataSource___ServoBoardTemperature", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ScannerEnhancedProtocol_DataSource___StateFlagsHigh {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ScannerEnhancedProtocol.DataSource___StateFlagsHigh", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ScannerEnhancedProtocol_DataSource___StateFlagsLow {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ScannerEnhancedProtocol.DataSource___StateFlagsLow", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ScannerEnhancedProtocol_DataSource___StatusWord {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ScannerEnhancedProtocol.DataSource___StatusWord", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ScannerEnhancedProtocol_DataSource___StopEventCode {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ScannerEnhancedProtocol.DataSource___StopEventCode", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ScannerEnhancedProtocol_DataSource___StopFlagsHigh {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ScannerEnhancedProtocol.DataSource___StopFlagsHigh", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ScannerEnhancedProtocol_DataSource___StopFlagsLow {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ScannerEnhancedProtocol.DataSource___StopFlagsLow", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ScannerEnhancedProtocol_DataSource___TargetPosition {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ScannerEnhancedProtocol.DataSource___TargetPosition", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ScannerEnhancedProtocol_DataSource___TuningSelectors {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ScannerEnhancedProtocol.DataSource___TuningSelectors", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ScannerEnhancedProtocol_DataSource___Wavelength {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ScannerEnhancedProtocol.DataSource___Wavelength", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ScannerEnhancedProtocol_PositionScaleFactor___Change {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ScannerEnhancedProtocol.PositionScaleFactor___Change", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ScannerEnhancedProtocol_PositionScaleFactor___Eighth {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ScannerEnhancedProtocol.PositionScaleFactor___Eighth", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ScannerEnhancedProtocol_PositionScaleFactor___Half {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ScannerEnhancedProtocol.PositionScaleFactor___Half", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ScannerEnhancedProtocol_PositionScaleFactor___One {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ScannerEnhancedProtocol.PositionScaleFactor___One", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ScannerEnhancedProtocol_PositionScaleFactor___Quarter {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ScannerEnhancedProtocol.PositionScaleFactor___Quarter", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ScannerEnhancedProtocol_StorageAction___Recall {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ScannerEnhancedProtocol.StorageAction___Recall", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ScannerEnhancedProtocol_StorageAction___Save {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ScannerEnhancedProtocol.StorageAction___Save", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_Sfr0Bits___AbortMark {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.Sfr0Bits___AbortMark", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_Sfr0Bits___AbortMarkAsserted {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.Sfr0Bits___AbortMarkAsserted", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_Sfr0Bits___AbortMarkDeasserted {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.Sfr0Bits___AbortMarkDeasserted", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_Sfr0Bits___LaserAlarm {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.Sfr0Bits___LaserAlarm", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_Sfr0Bits___LaserAlarmAsserted {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.Sfr0Bits___LaserAlarmAsserted", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_Sfr0Bits___LaserAlarmDeasserted {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.Sfr0Bits___LaserAlarmDeasserted", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_Sfr0Bits___None {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.Sfr0Bits___None", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_Sfr0Bits___OCTTriggerIn {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.Sfr0Bits___OCTTriggerIn", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_Sfr0Bits___OCTTriggerOut {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.Sfr0Bits___OCTTriggerOut", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_Sfr0Bits___PartSensor {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.Sfr0Bits___PartSensor", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_Sfr0Bits___PartSensorAsserted {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.Sfr0Bits___PartSensorAsserted", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_Sfr0Bits___PartSensorDeasserted {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.Sfr0Bits___PartSensorDeasserted", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_Sfr0Bits___StartMark {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.Sfr0Bits___StartMark", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_Sfr0Bits___StartMarkAsserted {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.Sfr0Bits___StartMarkAsserted", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_Sfr0Bits___StartMarkDeasserted {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.Sfr0Bits___StartMarkDeasserted", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_Sfr1Bits___Index0 {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.Sfr1Bits___Index0", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_Sfr1Bits___Index1 {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.Sfr1Bits___Index1", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_Sfr1Bits___None {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.Sfr1Bits___None", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_Sfr1Bits___PartSensor {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.Sfr1Bits___PartSensor", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_Sfr1Bits___QA0 {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.Sfr1Bits___QA0", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_Sfr1Bits___QA1 {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.Sfr1Bits___QA1", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_Sfr1Bits___QB0 {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.Sfr1Bits___QB0", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_Sfr1Bits___QB1 {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.Sfr1Bits___QB1", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_Sfr2Bits___Home0 {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.Sfr2Bits___Home0", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_Sfr2Bits___Home0Fall {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.Sfr2Bits___Home0Fall", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_Sfr2Bits___Home0Rise {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.Sfr2Bits___Home0Rise", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_Sfr2Bits___Home1 {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.Sfr2Bits___Home1", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_Sfr2Bits___Home1Fall {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.Sfr2Bits___Home1Fall", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_Sfr2Bits___Home1Rise {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.Sfr2Bits___Home1Rise", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_Sfr2Bits___Home2 {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.Sfr2Bits___Home2", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_Sfr2Bits___Home2Fall {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.Sfr2Bits___Home2Fall", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_Sfr2Bits___Home2Rise {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.Sfr2Bits___Home2Rise", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_Sfr2Bits___Home3 {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.Sfr2Bits___Home3", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_Sfr2Bits___Home3Fall {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.Sfr2Bits___Home3Fall", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_Sfr2Bits___Home3Rise {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.Sfr2Bits___Home3Rise", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_Sfr2Bits___None {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.Sfr2Bits___None", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_Sfr3Bits___Limit0_0 {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.Sfr3Bits___Limit0_0", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_Sfr3Bits___Limit0_0Fall {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.Sfr3Bits___Limit0_0Fall", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_Sfr3Bits___Limit0_0Rise {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.Sfr3Bits___Limit0_0Rise", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_Sfr3Bits___Limit0_1 {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.Sfr3Bits___Limit0_1", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_Sfr3Bits___Limit0_1Fall {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.Sfr3Bits___Limit0_1Fall", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_Sfr3Bits___Limit0_1Rise {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.Sfr3Bits___Limit0_1Rise", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_Sfr3Bits___Limit1_0 {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.Sfr3Bits___Limit1_0", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_Sfr3Bits___Limit1_0Fall {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.Sfr3Bits___Limit1_0Fall", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_Sfr3Bits___Limit1_0Rise {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.Sfr3Bits___Limit1_0Rise", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_Sfr3Bits___Limit1_1 {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.Sfr3Bits___Limit1_1", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_Sfr3Bits___Limit1_1Fall {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.Sfr3Bits___Limit1_1Fall", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_Sfr3Bits___Limit1_1Rise {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.Sfr3Bits___Limit1_1Rise", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_Sfr3Bits___Limit2_0 {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.Sfr3Bits___Limit2_0", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_Sfr3Bits___Limit2_0Fall {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.Sfr3Bits___Limit2_0Fall", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_Sfr3Bits___Limit2_0Rise {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.Sfr3Bits___Limit2_0Rise", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_Sfr3Bits___Limit2_1 {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.Sfr3Bits___Limit2_1", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_Sfr3Bits___Limit2_1Fall {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.Sfr3Bits___Limit2_1Fall", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_Sfr3Bits___Limit2_1Rise {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.Sfr3Bits___Limit2_1Rise", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_Sfr3Bits___Limit3_0 {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.Sfr3Bits___Limit3_0", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_Sfr3Bits___Limit3_0Fall {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.Sfr3Bits___Limit3_0Fall", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_Sfr3Bits___Limit3_0Rise {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.Sfr3Bits___Limit3_0Rise", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_Sfr3Bits___Limit3_1 {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.Sfr3Bits___Limit3_1", resourceCulture);
            }
        }
    }
}
