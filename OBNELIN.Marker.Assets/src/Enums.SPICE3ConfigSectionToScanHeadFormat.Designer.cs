namespace OBNELIN.Marker.Assets {
    public partial class Enums {
        
        public static string OBNELIN_SPICE3_CommandValueTypeAcronym___I32 {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandValueTypeAcronym___I32", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandValueTypeAcronym___I64 {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandValueTypeAcronym___I64", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandValueTypeAcronym___Invalid {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandValueTypeAcronym___Invalid", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandValueTypeAcronym___P2D {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandValueTypeAcronym___P2D", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandValueTypeAcronym___P2DArr {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandValueTypeAcronym___P2DArr", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandValueTypeAcronym___P2I {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandValueTypeAcronym___P2I", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandValueTypeAcronym___P2IArr {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandValueTypeAcronym___P2IArr", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandValueTypeAcronym___P3D {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandValueTypeAcronym___P3D", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandValueTypeAcronym___P3DArr {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandValueTypeAcronym___P3DArr", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandValueTypeAcronym___P3I {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandValueTypeAcronym___P3I", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandValueTypeAcronym___P3IArr {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandValueTypeAcronym___P3IArr", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandValueTypeAcronym___P4D {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandValueTypeAcronym___P4D", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandValueTypeAcronym___P4DArr {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandValueTypeAcronym___P4DArr", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandValueTypeAcronym___P4I {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandValueTypeAcronym___P4I", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandValueTypeAcronym___P4IArr {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandValueTypeAcronym___P4IArr", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandValueTypeAcronym___U16 {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandValueTypeAcronym___U16", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandValueTypeAcronym___U16Arr {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandValueTypeAcronym___U16Arr", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandValueTypeAcronym___U32 {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandValueTypeAcronym___U32", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandValueTypeAcronym___U64 {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandValueTypeAcronym___U64", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ConfigSection___Gpio {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ConfigSection___Gpio", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ConfigSection___Laser {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ConfigSection___Laser", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ConfigSection___Motf {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ConfigSection___Motf", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ConfigSection___MotorConfig {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ConfigSection___MotorConfig", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ConfigSection___MotorVariables {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ConfigSection___MotorVariables", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ConfigSection___Process {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ConfigSection___Process", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ConfigSection___QuadratureDecoder {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ConfigSection___QuadratureDecoder", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ConfigSection___Scanner {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ConfigSection___Scanner", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ConfigSection___Spi {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ConfigSection___Spi", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ConfigSection___System {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ConfigSection___System", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_DataSource___FrameSync {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.DataSource___FrameSync", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_DataSource___ScannerCommunication {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.DataSource___ScannerCommunication", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_DataSource___Spi {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.DataSource___Spi", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_DataSource___SpiListCommand {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.DataSource___SpiListCommand", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_DirectorySelector___BINFILES {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.DirectorySelector___BINFILES", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_DirectorySelector___CORRFILES {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.DirectorySelector___CORRFILES", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_DirectorySelector___JOBFILES {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.DirectorySelector___JOBFILES", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_DirectorySelector___LISTFILES {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.DirectorySelector___LISTFILES", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_DirectorySelector___PROCVARFILES {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.DirectorySelector___PROCVARFILES", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_DirectorySelector___VARIABLEFILES {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.DirectorySelector___VARIABLEFILES", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_EventType___ListDone {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.EventType___ListDone", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_EventType___ListIdle {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.EventType___ListIdle", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_EventType___ListIdleAtLimit {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.EventType___ListIdleAtLimit", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_FatalExceptionError___FifoOverflow {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.FatalExceptionError___FifoOverflow", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_FatalExceptionError___FifoUnderflow {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.FatalExceptionError___FifoUnderflow", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_FatalExceptionError___LaserAlarm {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.FatalExceptionError___LaserAlarm", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_FatalExceptionError___ScannerError {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.FatalExceptionError___ScannerError", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_FatalExceptionError___Unknown {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.FatalExceptionError___Unknown", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_HomeInput___Home {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.HomeInput___Home", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_HomeInput___Limit0 {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.HomeInput___Limit0", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_HomeInput___Limit1 {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.HomeInput___Limit1", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_HomeInput___None {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.HomeInput___None", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_HomingMethod___CurrentPosition {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.HomingMethod___CurrentPosition", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_HomingMethod___MaximumHome {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.HomingMethod___MaximumHome", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_HomingMethod___MaximumLimit {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.HomingMethod___MaximumLimit", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_HomingMethod___MinimumHome {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.HomingMethod___MinimumHome", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_HomingMethod___MinimumLimit {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.HomingMethod___MinimumLimit", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_IODirection___Input {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.IODirection___Input", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_IODirection___Output {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.IODirection___Output", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_IOPort___LaserIn {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.IOPort___LaserIn", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_IOPort___LaserOut {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.IOPort___LaserOut", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_IOPort___PortA {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.IOPort___PortA", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_IOPort___PortB {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.IOPort___PortB", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_IOPort___PortC {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.IOPort___PortC", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_IOPort___PortD {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.IOPort___PortD", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_IOPort___PortE {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.IOPort___PortE", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_IOVoltage___Five {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.IOVoltage___Five", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_IOVoltage___None {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.IOVoltage___None", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_IOVoltage___ThreePointThree {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.IOVoltage___ThreePointThree", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_IOVoltage___Zero {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.IOVoltage___Zero", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_LaserSignal___Fps {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.LaserSignal___Fps", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_LaserSignal___Gate {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.LaserSignal___Gate", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_LaserSignal___LM {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.LaserSignal___LM", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_LaserStatus___Alarm {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.LaserStatus___Alarm", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_LaserStatus___Armed {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.LaserStatus___Armed", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_LaserStatus___None {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.LaserStatus___None", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_LaserStatus___Pilot {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.LaserStatus___Pilot", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_LAYERS___L1 {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.LAYERS___L1", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_LAYERS___L129 {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.LAYERS___L129", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_LAYERS___L17 {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.LAYERS___L17", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_LAYERS___L2 {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.LAYERS___L2", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_LAYERS___L257 {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.LAYERS___L257", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_LAYERS___L3 {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.LAYERS___L3", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_LAYERS___L33 {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.LAYERS___L33", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_LAYERS___L5 {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.LAYERS___L5", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_LAYERS___L65 {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.LAYERS___L65", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_LAYERS___L9 {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.LAYERS___L9", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_Limit___Both {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.Limit___Both", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_Limit___Maximum {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.Limit___Maximum", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_Limit___Minimum {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.Limit___Minimum", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_Limit___None {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.Limit___None", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ListStatus___Idle {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ListStatus___Idle", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ListStatus___InExecutionQueue {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ListStatus___InExecutionQueue", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ListStatus___NotExisting {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ListStatus___NotExisting", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ListStatus___Processing {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ListStatus___Processing", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_MotfDistanceMode___RelativeToCurrent {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.MotfDistanceMode___RelativeToCurrent", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_MotfDistanceMode___RelativeToPrevious {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.MotfDistanceMode___RelativeToPrevious", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_MotfSourceType___QuadratureDecoder {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.MotfSourceType___QuadratureDecoder", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_MotfSourceType___Spi {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.MotfSourceType___Spi", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_MotorAxes___All {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.MotorAxes___All", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_MotorAxes___Coordinated {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.MotorAxes___Coordinated", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_MotorAxes___M0 {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.MotorAxes___M0", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_MotorAxes___M1 {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.MotorAxes___M1", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_MotorAxes___M2 {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.MotorAxes___M2", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_MotorAxes___M3 {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.MotorAxes___M3", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_MotorAxes___None {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.MotorAxes___None", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_MotorAxis___Coordinated {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.MotorAxis___Coordinated", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_MotorAxis___M0 {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.MotorAxis___M0", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_MotorAxis___M1 {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.MotorAxis___M1", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_MotorAxis___M2 {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.MotorAxis___M2", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_MotorAxis___M3 {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.MotorAxis___M3", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_MovingDirection___Negative {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.MovingDirection___Negative", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_MovingDirection___NotMoving {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.MovingDirection___NotMoving", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_MovingDirection___Positive {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.MovingDirection___Positive", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_OperatingState___ConfigurationFailed {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.OperatingState___ConfigurationFailed", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_OperatingState___InitializationFailed {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.OperatingState___InitializationFailed", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_OperatingState___Normal {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.OperatingState___Normal", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_OperatingState___ScannerError {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.OperatingState___ScannerError", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_OperatingState___ScannerMonitoringRuntimeError {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.OperatingState___ScannerMonitoringRuntimeError", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_Order___LsbFirst {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.Order___LsbFirst", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_Order___MsbFirst {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.Order___MsbFirst", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_PinAction___Clear {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.PinAction___Clear", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_PinAction___Set {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.PinAction___Set", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_PinAction___Toggle {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.PinAction___Toggle", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_PinAction___Write {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.PinAction___Write", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_Polarity___ActiveHigh {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.Polarity___ActiveHigh", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_Polarity___ActiveLow {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.Polarity___ActiveLow", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_Polarity___ToolTip_ActiveHigh {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.Polarity___ToolTip_ActiveHigh", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_Polarity___ToolTip_ActiveLow {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.Polarity___ToolTip_ActiveLow", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_PowerTarget___Dac0 {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.PowerTarget___Dac0", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_PowerTarget___Dac1 {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.PowerTarget___Dac1", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_PowerTarget___Digital16Bit {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.PowerTarget___Digital16Bit", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_PowerTarget___Digital1Bit {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.PowerTarget___Digital1Bit", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_PowerTarget___Digital2Bit {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.PowerTarget___Digital2Bit", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_PowerTarget___Digital8Bit {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.PowerTarget___Digital8Bit", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_PowerTarget___LmFrequency {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.PowerTarget___LmFrequency", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_PowerTarget___LmWidth {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.PowerTarget___LmWidth", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_PowerTarget___None {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.PowerTarget___None", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_RpcEventType___Error {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.RpcEventType___Error", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_RpcEventType___Exception {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.RpcEventType___Exception", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_RpcEventType___HomeDone {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.RpcEventType___HomeDone", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_RpcEventType___ListDone {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.RpcEventType___ListDone", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_RpcEventType___ListError {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.RpcEventType___ListError", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_RpcEventType___ListIdle {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.RpcEventType___ListIdle", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_RpcEventType___MoveDone {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.RpcEventType___MoveDone", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_RpcEventType___None {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.RpcEventType___None", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_RpcEventType___Progress {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.RpcEventType___Progress", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_RpcEventType___Unknown {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.RpcEventType___Unknown", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ScanHeadFormat___RL3_Dual3D {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ScanHeadFormat___RL3_Dual3D", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ScanHeadFormat___RL3_Single3D {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ScanHeadFormat___RL3_Single3D", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_ScanHeadFormat___RL3_Single3DX {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.ScanHeadFormat___RL3_Single3DX", resourceCulture);
            }
        }
    }
}
