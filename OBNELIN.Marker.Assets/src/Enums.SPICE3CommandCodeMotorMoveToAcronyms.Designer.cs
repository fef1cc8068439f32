namespace OBNELIN.Marker.Assets {
    public partial class Enums {
        
        public static string OBNELIN_SPICE3_CommandCode___MOTOR_MOVE_REL1D {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MOTOR_MOVE_REL1D", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___MOTOR_MOVE_REL2D {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MOTOR_MOVE_REL2D", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___MOTOR_MOVE_REL3D {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MOTOR_MOVE_REL3D", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___MOTOR_MOVE_REL4D {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MOTOR_MOVE_REL4D", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___MOTOR_ORIGIN_POSITION {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MOTOR_ORIGIN_POSITION", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___MOTOR_VELOCITY {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MOTOR_VELOCITY", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___MOTORVAR_CMD {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MOTORVAR_CMD", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___NOOP {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___NOOP", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___PERIPHERAL_CMD {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___PERIPHERAL_CMD", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___PERIPHERAL_DAC {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___PERIPHERAL_DAC", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___PERIPHERAL_ENHCMD {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___PERIPHERAL_ENHCMD", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___PERIPHERAL_PORT {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___PERIPHERAL_PORT", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___PERIPHERAL_SPI {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___PERIPHERAL_SPI", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___PERIPHERAL_TRACE_CFG {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___PERIPHERAL_TRACE_CFG", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___PERIPHERAL_TRACE_LABEL {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___PERIPHERAL_TRACE_LABEL", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___POLY_DELAY {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___POLY_DELAY", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___POWER_SCALE {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___POWER_SCALE", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___POWERCAL_ENABLE {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___POWERCAL_ENABLE", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___POWERCOR_ENABLE {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___POWERCOR_ENABLE", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___PROCVAR_CMD {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___PROCVAR_CMD", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___PROGRESS_ID {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___PROGRESS_ID", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___SCALING_FACTOR {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___SCALING_FACTOR", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___SELECT_FONT {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___SELECT_FONT", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___SERIAL_PORT_CMD {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___SERIAL_PORT_CMD", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___SERIAL_PORT_TRANSMIT {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___SERIAL_PORT_TRANSMIT", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___SERIAL_PORT_TRANSMIT_LINE {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___SERIAL_PORT_TRANSMIT_LINE", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___SERIAL_PORT_VERIFY_RESPONSE {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___SERIAL_PORT_VERIFY_RESPONSE", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___SERIAL_PORT_VERIFY_RESPONSE_LINE {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___SERIAL_PORT_VERIFY_RESPONSE_LINE", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___SET_POWER {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___SET_POWER", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___SET_POWER_CHANGE {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___SET_POWER_CHANGE", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___SET_SIMMERPOWER {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___SET_SIMMERPOWER", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___SIGNAL_CMD {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___SIGNAL_CMD", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___SKYWRITING_ACCELERATION_DELAY {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___SKYWRITING_ACCELERATION_DELAY", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___SKYWRITING_DECELERATION_DELAY {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___SKYWRITING_DECELERATION_DELAY", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___SKYWRITING_ENABLE {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___SKYWRITING_ENABLE", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___SKYWRITING_EXTENSION_TIME {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___SKYWRITING_EXTENSION_TIME", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___SKYWRITING_LASEROFF_DELAY {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___SKYWRITING_LASEROFF_DELAY", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___SKYWRITING_LASERON_DELAY {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___SKYWRITING_LASERON_DELAY", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___SKYWRITING_MIN_COH {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___SKYWRITING_MIN_COH", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___SLEEP {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___SLEEP", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___SPEED_SCALE {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___SPEED_SCALE", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___START_MOTF {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___START_MOTF", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___START_OF_FLOW_CTRL_COMMANDS {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___START_OF_FLOW_CTRL_COMMANDS", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___START_OF_FONT_COMMANDS {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___START_OF_FONT_COMMANDS", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___START_OF_INTERNAL_COMMANDS {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___START_OF_INTERNAL_COMMANDS", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___START_OF_JUMP_COMMANDS {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___START_OF_JUMP_COMMANDS", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___START_OF_LASER_COMMANDS {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___START_OF_LASER_COMMANDS", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___START_OF_MARK_ARC_COMMANDS {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___START_OF_MARK_ARC_COMMANDS", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___START_OF_MARK_BEZIER_COMMANDS {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___START_OF_MARK_BEZIER_COMMANDS", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___START_OF_MARK_BMP_COMMANDS {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___START_OF_MARK_BMP_COMMANDS", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___START_OF_MARK_COMMANDS {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___START_OF_MARK_COMMANDS", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___START_OF_MARK_ELLIPSE_COMMANDS {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___START_OF_MARK_ELLIPSE_COMMANDS", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___START_OF_MARK_JAS_COMMANDS {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___START_OF_MARK_JAS_COMMANDS", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___START_OF_MARK_PAS_COMMANDS {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___START_OF_MARK_PAS_COMMANDS", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___START_OF_MOTF_COMMANDS {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___START_OF_MOTF_COMMANDS", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___START_OF_MOTOR_COMMANDS {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___START_OF_MOTOR_COMMANDS", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___START_OF_MOTOR_MOVE_COMMANDS {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___START_OF_MOTOR_MOVE_COMMANDS", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___START_OF_MOTORVAR_COMMANDS {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___START_OF_MOTORVAR_COMMANDS", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___START_OF_PERIPHERAL_COMMANDS {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___START_OF_PERIPHERAL_COMMANDS", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___START_OF_PROCVAR_COMMANDS {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___START_OF_PROCVAR_COMMANDS", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___START_OF_SERIAL_PORT_COMMANDS {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___START_OF_SERIAL_PORT_COMMANDS", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___START_OF_SIGNAL_COMMANDS {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___START_OF_SIGNAL_COMMANDS", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___START_OF_VECTOR_COMMANDS {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___START_OF_VECTOR_COMMANDS", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___STOP_MOTF {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___STOP_MOTF", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___STOP_MOTF_3D {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___STOP_MOTF_3D", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___SWITCH {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___SWITCH", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___SWITCH_VALUE {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___SWITCH_VALUE", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___TRANSFORMATION {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___TRANSFORMATION", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___VAR_JUMP_DELAY {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___VAR_JUMP_DELAY", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___VAR_POLY_DELAY {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___VAR_POLY_DELAY", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___VECTOR_COMMAND_FLAGS_MASK {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___VECTOR_COMMAND_FLAGS_MASK", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___VELDEPCOR_ENABLE {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___VELDEPCOR_ENABLE", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___WAIT_START {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___WAIT_START", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___WOBBLE_AMPLITUDE {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___WOBBLE_AMPLITUDE", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___WOBBLE_ENABLE {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___WOBBLE_ENABLE", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___WOBBLE_FREQUENCY {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___WOBBLE_FREQUENCY", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___WOBBLE_PHASE {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___WOBBLE_PHASE", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___ARC3A {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___ARC3A", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___ARC3R {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___ARC3R", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___ARCA {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___ARCA", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___ARCR {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___ARCR", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___ARM {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___ARM", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___BA {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___BA", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___BAC {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___BAC", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___BACF {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___BACF", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___BEZ3A {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___BEZ3A", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___BEZ3R {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___BEZ3R", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___BEZA {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___BEZA", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___BEZC3A {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___BEZC3A", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___BEZC3R {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___BEZC3R", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___BEZCA {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___BEZCA", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___BEZCR {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___BEZCR", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___BEZR {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___BEZR", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___BMP3A {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___BMP3A", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___BMP3R {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___BMP3R", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___BMPA {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___BMPA", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___BMPR {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___BMPR", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___BR {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___BR", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___BRC {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___BRC", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___BRCF {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___BRCF", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___BRL {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___BRL", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___BRLC {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___BRLC", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___BRLCF {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___BRLCF", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___BVS {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___BVS", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___CASBL {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___CASBL", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___CASCL {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___CASCL", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___CASGA {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___CASGA", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___CASGR {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___CASGR", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___CL {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___CL", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___CLC {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___CLC", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___CLCF {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___CLCF", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___DEFBL {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___DEFBL", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___DEFCL {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___DEFCL", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___DEFGA {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___DEFGA", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___DEFGR {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___DEFGR", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___DLE {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___DLE", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___DLP {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___DLP", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___ELL3A {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___ELL3A", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___ELL3R {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___ELL3R", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___ELLA {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___ELLA", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___ELLC3A {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___ELLC3A", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___ELLC3R {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___ELLC3R", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___ELLCA {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___ELLCA", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___ELLCR {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___ELLCR", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___ELLR {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___ELLR", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___ELT {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___ELT", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___EOL {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___EOL", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___EXL {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___EXL", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___EXLC {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___EXLC", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___EXLF {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___EXLF", resourceCulture);
            }
        }
    }
}
