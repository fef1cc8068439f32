namespace OBNELIN.Marker.Assets {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    public partial class Enums {
        
        public static string OBNELIN_Marker_VectorGraphicElement_Orientation___Horizontal {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Orientation___Horizontal", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_Orientation___Stacked {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.Orientation___Stacked", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_TextAlignment___Center {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.TextAlignment___Center", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_TextAlignment___Left {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.TextAlignment___Left", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_TextAlignment___Right {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.TextAlignment___Right", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_ZRefereceMode___Bottom {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.ZRefereceMode___Bottom", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_ZRefereceMode___Center {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.ZRefereceMode___Center", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_ZRefereceMode___None {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.ZRefereceMode___None", resourceCulture);
            }
        }

        public static string OBNELIN_Marker_VectorGraphicElement_ZRefereceMode___Top {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.VectorGraphicElement.ZRefereceMode___Top", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_Laser_InnoLasLaser_Nanio_CommandType___Acknowledge {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.Laser.InnoLasLaser.Nanio.CommandType___Acknowledge", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_Laser_InnoLasLaser_Nanio_CommandType___Command {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.Laser.InnoLasLaser.Nanio.CommandType___Command", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_Laser_InnoLasLaser_Nanio_CommandType___LaserGenerated {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.Laser.InnoLasLaser.Nanio.CommandType___LaserGenerated", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_Laser_InnoLasLaser_Nanio_CommandType___Query {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.Laser.InnoLasLaser.Nanio.CommandType___Query", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_Laser_InnoLasLaser_Nanio_CommandType___QueryResponse {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.Laser.InnoLasLaser.Nanio.CommandType___QueryResponse", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_Laser_InnoLasLaser_Nanio_CommandType___WarningNotExecutable {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.Laser.InnoLasLaser.Nanio.CommandType___WarningNotExecutable", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_Laser_InnoLasLaser_Nanio_OpCode___DiodeOperatingCurrent {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.Laser.InnoLasLaser.Nanio.OpCode___DiodeOperatingCurrent", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_Laser_InnoLasLaser_Nanio_OpCode___DiodeStandbyCurrent {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.Laser.InnoLasLaser.Nanio.OpCode___DiodeStandbyCurrent", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_Laser_InnoLasLaser_Nanio_OpCode___DiodeStandbyOnOff {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.Laser.InnoLasLaser.Nanio.OpCode___DiodeStandbyOnOff", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_Laser_InnoLasLaser_Nanio_OpCode___ExternalControl {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.Laser.InnoLasLaser.Nanio.OpCode___ExternalControl", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_Laser_InnoLasLaser_Nanio_OpCode___FpkRamp {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.Laser.InnoLasLaser.Nanio.OpCode___FpkRamp", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_Laser_InnoLasLaser_Nanio_OpCode___FpkResetTime {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.Laser.InnoLasLaser.Nanio.OpCode___FpkResetTime", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_Laser_InnoLasLaser_Nanio_OpCode___FpkStartValue {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.Laser.InnoLasLaser.Nanio.OpCode___FpkStartValue", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_Laser_InnoLasLaser_Nanio_OpCode___FpkTriggerSource {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.Laser.InnoLasLaser.Nanio.OpCode___FpkTriggerSource", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_Laser_InnoLasLaser_Nanio_OpCode___PulseFrequency {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.Laser.InnoLasLaser.Nanio.OpCode___PulseFrequency", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_Laser_IPG_YLP_OpCode___EmissionEnableOff {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.Laser.IPG.YLP.OpCode___EmissionEnableOff", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_Laser_IPG_YLP_OpCode___EmissionEnableOn {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.Laser.IPG.YLP.OpCode___EmissionEnableOn", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_Laser_IPG_YLP_OpCode___GuideLaserOff {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.Laser.IPG.YLP.OpCode___GuideLaserOff", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_Laser_IPG_YLP_OpCode___GuideLaserOn {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.Laser.IPG.YLP.OpCode___GuideLaserOn", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_Laser_IPG_YLP_OpCode___LaserEmissionOff {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.Laser.IPG.YLP.OpCode___LaserEmissionOff", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_Laser_IPG_YLP_OpCode___LaserEmissionOn {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.Laser.IPG.YLP.OpCode___LaserEmissionOn", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_Laser_IPG_YLP_OpCode___OperatingMode {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.Laser.IPG.YLP.OpCode___OperatingMode", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_Laser_IPG_YLP_OpCode___OperatingPower {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.Laser.IPG.YLP.OpCode___OperatingPower", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_Laser_IPG_YLP_OpCode___PRR {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.Laser.IPG.YLP.OpCode___PRR", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_Laser_IPG_YLP_OpCode___PulseDuration {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.Laser.IPG.YLP.OpCode___PulseDuration", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_Laser_IPG_YLP_OpCode___ResetAlarms {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.Laser.IPG.YLP.OpCode___ResetAlarms", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_Laser_IPG_YLP_OpCode___SaveParameters {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.Laser.IPG.YLP.OpCode___SaveParameters", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_Laser_IPG_YLP_OpCode___StartOperatingMode {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.Laser.IPG.YLP.OpCode___StartOperatingMode", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_ScanController_SPICE3_AbortMarkPin___A5 {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3.AbortMarkPin___A5", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_ScanController_SPICE3_AbortMarkPin___A9 {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3.AbortMarkPin___A9", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_ScanController_SPICE3_AbortMarkPin___B5 {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3.AbortMarkPin___B5", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_ScanController_SPICE3_AbortMarkPin___B9 {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3.AbortMarkPin___B9", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_ScanController_SPICE3_AbortMarkPin___C5 {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3.AbortMarkPin___C5", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_ScanController_SPICE3_AbortMarkPin___C9 {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3.AbortMarkPin___C9", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_ScanController_SPICE3_AbortMarkPin___None {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3.AbortMarkPin___None", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_ScanController_SPICE3_ArmLaserPin___D18 {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3.ArmLaserPin___D18", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_ScanController_SPICE3_ArmLaserPin___E9 {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3.ArmLaserPin___E9", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_ScanController_SPICE3_ArmLaserPin___LaserOut0 {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3.ArmLaserPin___LaserOut0", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_ScanController_SPICE3_ArmLaserPin___None {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3.ArmLaserPin___None", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_ScanController_SPICE3_LaserAlarmPin___D17 {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3.LaserAlarmPin___D17", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_ScanController_SPICE3_LaserAlarmPin___E8 {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3.LaserAlarmPin___E8", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_ScanController_SPICE3_LaserAlarmPin___LaserIn0 {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3.LaserAlarmPin___LaserIn0", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_ScanController_SPICE3_LaserAlarmPin___None {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3.LaserAlarmPin___None", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_ScanController_SPICE3_LaserSyncPin___D19 {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3.LaserSyncPin___D19", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_ScanController_SPICE3_LaserSyncPin___E10 {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3.LaserSyncPin___E10", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_ScanController_SPICE3_LaserSyncPin___LaserIn1 {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3.LaserSyncPin___LaserIn1", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_ScanController_SPICE3_LaserSyncPin___None {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3.LaserSyncPin___None", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_ScanController_SPICE3_OCTTriggerInPin___A11 {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3.OCTTriggerInPin___A11", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_ScanController_SPICE3_OCTTriggerInPin___A7 {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3.OCTTriggerInPin___A7", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_ScanController_SPICE3_OCTTriggerInPin___B11 {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3.OCTTriggerInPin___B11", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_ScanController_SPICE3_OCTTriggerInPin___B7 {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3.OCTTriggerInPin___B7", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_ScanController_SPICE3_OCTTriggerInPin___C11 {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3.OCTTriggerInPin___C11", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_ScanController_SPICE3_OCTTriggerInPin___C7 {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3.OCTTriggerInPin___C7", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_ScanController_SPICE3_OCTTriggerInPin___None {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3.OCTTriggerInPin___None", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_ScanController_SPICE3_OCTTriggerOutPin___A12 {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3.OCTTriggerOutPin___A12", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_ScanController_SPICE3_OCTTriggerOutPin___A8 {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3.OCTTriggerOutPin___A8", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_ScanController_SPICE3_OCTTriggerOutPin___B12 {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3.OCTTriggerOutPin___B12", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_ScanController_SPICE3_OCTTriggerOutPin___B8 {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3.OCTTriggerOutPin___B8", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_ScanController_SPICE3_OCTTriggerOutPin___C12 {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3.OCTTriggerOutPin___C12", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_ScanController_SPICE3_OCTTriggerOutPin___C8 {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3.OCTTriggerOutPin___C8", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_ScanController_SPICE3_OCTTriggerOutPin___None {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3.OCTTriggerOutPin___None", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_ScanController_SPICE3_PartSensorPin___A10 {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3.PartSensorPin___A10", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_ScanController_SPICE3_PartSensorPin___A6 {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3.PartSensorPin___A6", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_ScanController_SPICE3_PartSensorPin___B10 {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3.PartSensorPin___B10", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_ScanController_SPICE3_PartSensorPin___B6 {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3.PartSensorPin___B6", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_ScanController_SPICE3_PartSensorPin___C10 {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3.PartSensorPin___C10", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_ScanController_SPICE3_PartSensorPin___C6 {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3.PartSensorPin___C6", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_ScanController_SPICE3_PartSensorPin___LaserIn1 {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3.PartSensorPin___LaserIn1", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_ScanController_SPICE3_PartSensorPin___None {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3.PartSensorPin___None", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_ScanController_SPICE3_PilotPin___D20 {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3.PilotPin___D20", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_ScanController_SPICE3_PilotPin___E11 {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3.PilotPin___E11", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_ScanController_SPICE3_PilotPin___LaserOut1 {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3.PilotPin___LaserOut1", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_ScanController_SPICE3_PilotPin___None {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3.PilotPin___None", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_ScanController_SPICE3_StartMarkPin___A4 {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3.StartMarkPin___A4", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_ScanController_SPICE3_StartMarkPin___A8 {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3.StartMarkPin___A8", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_ScanController_SPICE3_StartMarkPin___B4 {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3.StartMarkPin___B4", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_ScanController_SPICE3_StartMarkPin___B8 {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3.StartMarkPin___B8", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_ScanController_SPICE3_StartMarkPin___C4 {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3.StartMarkPin___C4", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_ScanController_SPICE3_StartMarkPin___C8 {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3.StartMarkPin___C8", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_Devices_ScanController_SPICE3_StartMarkPin___None {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3.StartMarkPin___None", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_JobElements_EnhancedCommandType___SetBias {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.JobElements.EnhancedCommandType___SetBias", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_JobElements_EnhancedCommandType___SetProcessTransformation {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.JobElements.EnhancedCommandType___SetProcessTransformation", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_JobElements_EnhancedCommandType___SetTraceLabel {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.JobElements.EnhancedCommandType___SetTraceLabel", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_JobElements_EnhancedCommandType___SetTuning {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.JobElements.EnhancedCommandType___SetTuning", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_JobElements_PolygonType___Regular {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.JobElements.PolygonType___Regular", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_JobElements_PolygonType___Star {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.JobElements.PolygonType___Star", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_JobElements_SpiralDirection___Inwards {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.JobElements.SpiralDirection___Inwards", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_JobElements_SpiralDirection___Outwards {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.JobElements.SpiralDirection___Outwards", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_JobElements_SpiralType___Rectangular {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.JobElements.SpiralType___Rectangular", resourceCulture);
            }
        }

        public static string OBNELIN_MarkerPlugin_JobElements_SpiralType___Regular {
            get {
                return ResourceManager.GetString("OBNELIN.MarkerPlugin.JobElements.SpiralType___Regular", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_AdapterBoards_IPG_SuperMode_ConfigFlags___Data_Mask {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.AdapterBoards.IPG.SuperMode.ConfigFlags___Data_Mask", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_AdapterBoards_IPG_SuperMode_ConfigFlags___Reg_Addr_Mask {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.AdapterBoards.IPG.SuperMode.ConfigFlags___Reg_Addr_Mask", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_AdapterBoards_IPG_SuperMode_ConfigFlags___Unused_23_16 {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.AdapterBoards.IPG.SuperMode.ConfigFlags___Unused_23_16", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_AdapterBoards_IPG_SuperMode_ConfigFlags___Write_Access {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.AdapterBoards.IPG.SuperMode.ConfigFlags___Write_Access", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_AdapterBoards_IPG_SuperMode_Register___AlarmDeadTime {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.AdapterBoards.IPG.SuperMode.Register___AlarmDeadTime", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_AdapterBoards_IPG_SuperMode_Register___AlarmMatrix0 {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.AdapterBoards.IPG.SuperMode.Register___AlarmMatrix0", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_AdapterBoards_IPG_SuperMode_Register___AlarmMatrix1 {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.AdapterBoards.IPG.SuperMode.Register___AlarmMatrix1", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_AdapterBoards_IPG_SuperMode_Register___AlarmMatrix2 {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.AdapterBoards.IPG.SuperMode.Register___AlarmMatrix2", resourceCulture);
            }
        }
    }
}
