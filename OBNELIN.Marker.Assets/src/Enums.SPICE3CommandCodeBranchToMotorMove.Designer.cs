namespace OBNELIN.Marker.Assets {
    public partial class Enums {

        public static string OBNELIN_SPICE3_CommandCode___BRANCH_REL {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___BRANCH_REL", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCode___BRANCH_REL_COND {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___BRANCH_REL_COND", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___BRANCH_REL_COND_FLAG {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___BRANCH_REL_COND_FLAG", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___CALL_LIST {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___CALL_LIST", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___CALL_LIST_COND {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___CALL_LIST_COND", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___CALL_LIST_COND_FLAG {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___CALL_LIST_COND_FLAG", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___CASE_BRANCH_LIST {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___CASE_BRANCH_LIST", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___CASE_CALL_LIST {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___CASE_CALL_LIST", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___CASE_GOTO_ABS {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___CASE_GOTO_ABS", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___CASE_GOTO_REL {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___CASE_GOTO_REL", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___DASHED_LINE_ENABLE {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___DASHED_LINE_ENABLE", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___DASHED_LINE_PATTERN {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___DASHED_LINE_PATTERN", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___DEFAULT_BRANCH_LIST {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___DEFAULT_BRANCH_LIST", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___DEFAULT_CALL_LIST {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___DEFAULT_CALL_LIST", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___DEFAULT_GOTO_ABS {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___DEFAULT_GOTO_ABS", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___DEFAULT_GOTO_REL {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___DEFAULT_GOTO_REL", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___ENABLE_PILOT {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___ENABLE_PILOT", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___END_OF_INTERNAL_COMMANDS {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___END_OF_INTERNAL_COMMANDS", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___END_OF_JUMP_COMMANDS {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___END_OF_JUMP_COMMANDS", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___END_OF_MARK_ARC_COMMANDS {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___END_OF_MARK_ARC_COMMANDS", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___END_OF_MARK_BEZIER_COMMANDS {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___END_OF_MARK_BEZIER_COMMANDS", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___END_OF_MARK_BMP_COMMANDS {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___END_OF_MARK_BMP_COMMANDS", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___END_OF_MARK_COMMANDS {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___END_OF_MARK_COMMANDS", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___END_OF_MARK_ELLIPSE_COMMANDS {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___END_OF_MARK_ELLIPSE_COMMANDS", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___END_OF_MARK_JAF_COMMANDS {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___END_OF_MARK_JAF_COMMANDS", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___END_OF_MARK_PAS_COMMANDS {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___END_OF_MARK_PAS_COMMANDS", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___END_OF_MOTOR_MOVE_COMMANDS {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___END_OF_MOTOR_MOVE_COMMANDS", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___END_OF_SERIAL_PORT_COMMANDS {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___END_OF_SERIAL_PORT_COMMANDS", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___EOL {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___EOL", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___EVALUATION_LEADTIME {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___EVALUATION_LEADTIME", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___EXIT_LIST {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___EXIT_LIST", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___EXIT_LIST_CONDITION {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___EXIT_LIST_CONDITION", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___EXIT_LIST_FLAG {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___EXIT_LIST_FLAG", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___FCORR_SELECT_CORRECTION {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___FCORR_SELECT_CORRECTION", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___FLOW_CTRL_CMD {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___FLOW_CTRL_CMD", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___FONT_CMD {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___FONT_CMD", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___GOTO_STANDALONE_LIST {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___GOTO_STANDALONE_LIST", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___INCR_COUNTER {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___INCR_COUNTER", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___INTEGER_SET {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___INTEGER_SET", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___INTERNAL_ADD_MICROVECTORS_2D {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___INTERNAL_ADD_MICROVECTORS_2D", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___INTERNAL_ADD_MICROVECTORS_3D {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___INTERNAL_ADD_MICROVECTORS_3D", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___INTERNAL_ADD_MICROVECTORS_CMD {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___INTERNAL_ADD_MICROVECTORS_CMD", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___JUMP_3D_ABS {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___JUMP_3D_ABS", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___JUMP_3D_REL {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___JUMP_3D_REL", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___JUMP_ABS {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___JUMP_ABS", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___JUMP_CMD {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___JUMP_CMD", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___JUMP_DELAY {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___JUMP_DELAY", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___JUMP_DELAY_MIN {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___JUMP_DELAY_MIN", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___JUMP_LENGTH_LIMIT {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___JUMP_LENGTH_LIMIT", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___JUMP_REL {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___JUMP_REL", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___JUMP_SPEED {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___JUMP_SPEED", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___LASER_CMD {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___LASER_CMD", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___LASER_OFF {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___LASER_OFF", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___LASER_ON {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___LASER_ON", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___LASER_ON_PULSES {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___LASER_ON_PULSES", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___LM_FREQUENCY {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___LM_FREQUENCY", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___LM_WIDTH {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___LM_WIDTH", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___LOFF_DELAY {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___LOFF_DELAY", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___LON_DELAY {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___LON_DELAY", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___LOOP_BREAK {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___LOOP_BREAK", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___LOOP_END {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___LOOP_END", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___LOOP_START {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___LOOP_START", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___MAGNIFICATION_ABS {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MAGNIFICATION_ABS", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___MAGNIFICATION_REL {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MAGNIFICATION_REL", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___MAGNIFICATION_SPEED {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MAGNIFICATION_SPEED", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___MARK_3D_ABS {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MARK_3D_ABS", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___MARK_3D_REL {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MARK_3D_REL", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___MARK_ABS {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MARK_ABS", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___MARK_ARC {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MARK_ARC", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___MARK_ARC_3D_ABS {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MARK_ARC_3D_ABS", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___MARK_ARC_3D_REL {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MARK_ARC_3D_REL", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___MARK_ARC_ABS {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MARK_ARC_ABS", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___MARK_ARC_REL {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MARK_ARC_REL", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___MARK_BEZIER {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MARK_BEZIER", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___MARK_BEZIER_3D_ABS {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MARK_BEZIER_3D_ABS", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___MARK_BEZIER_3D_REL {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MARK_BEZIER_3D_REL", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___MARK_BEZIER_ABS {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MARK_BEZIER_ABS", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___MARK_BEZIER_CUBIC {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MARK_BEZIER_CUBIC", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___MARK_BEZIER_CUBIC_3D_ABS {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MARK_BEZIER_CUBIC_3D_ABS", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___MARK_BEZIER_CUBIC_3D_REL {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MARK_BEZIER_CUBIC_3D_REL", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___MARK_BEZIER_CUBIC_ABS {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MARK_BEZIER_CUBIC_ABS", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___MARK_BEZIER_CUBIC_REL {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MARK_BEZIER_CUBIC_REL", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___MARK_BEZIER_REL {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MARK_BEZIER_REL", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___MARK_BMP {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MARK_BMP", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___MARK_BMP_3D_ABS {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MARK_BMP_3D_ABS", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___MARK_BMP_3D_REL {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MARK_BMP_3D_REL", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___MARK_BMP_ABS {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MARK_BMP_ABS", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___MARK_BMP_REL {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MARK_BMP_REL", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___MARK_CHAR {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MARK_CHAR", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___MARK_CMD {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MARK_CMD", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___MARK_COUNTER {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MARK_COUNTER", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___MARK_DELAY {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MARK_DELAY", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___MARK_ELLIPSE {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MARK_ELLIPSE", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___MARK_ELLIPSE_3D_ABS {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MARK_ELLIPSE_3D_ABS", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___MARK_ELLIPSE_3D_REL {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MARK_ELLIPSE_3D_REL", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___MARK_ELLIPSE_ABS {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MARK_ELLIPSE_ABS", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___MARK_ELLIPSE_REL {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MARK_ELLIPSE_REL", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___MARK_ELLIPTIC_CURVE {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MARK_ELLIPTIC_CURVE", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___MARK_ELLIPTIC_CURVE_3D_ABS {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MARK_ELLIPTIC_CURVE_3D_ABS", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___MARK_ELLIPTIC_CURVE_3D_REL {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MARK_ELLIPTIC_CURVE_3D_REL", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___MARK_ELLIPTIC_CURVE_ABS {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MARK_ELLIPTIC_CURVE_ABS", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___MARK_ELLIPTIC_CURVE_REL {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MARK_ELLIPTIC_CURVE_REL", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___MARK_JAS {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MARK_JAS", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___MARK_JAS_3D_ABS {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MARK_JAS_3D_ABS", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___MARK_JAS_ABS {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MARK_JAS_ABS", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___MARK_PAS {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MARK_PAS", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___MARK_PAS_3D_ABS {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MARK_PAS_3D_ABS", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___MARK_PAS_3D_REL {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MARK_PAS_3D_REL", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___MARK_PAS_ABS {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MARK_PAS_ABS", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___MARK_PAS_REL {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MARK_PAS_REL", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___MARK_REL {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MARK_REL", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___MARK_SPEED {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MARK_SPEED", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___MARK_TIME {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MARK_TIME", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___MOTF_CMD {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MOTF_CMD", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___MOTF_JUMP_CMD {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MOTF_JUMP_CMD", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___MOTF_WAIT_DISTANCE {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MOTF_WAIT_DISTANCE", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___MOTF_WAIT_PART {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MOTF_WAIT_PART", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___MOTOR_ACCELERATION {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MOTOR_ACCELERATION", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___MOTOR_HOME_OFFSET {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MOTOR_HOME_OFFSET", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___MOTOR_HOMING_ACCELERATION {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MOTOR_HOMING_ACCELERATION", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___MOTOR_HOMING_FASTSPEED {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MOTOR_HOMING_FASTSPEED", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___MOTOR_HOMING_METHOD {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MOTOR_HOMING_METHOD", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___MOTOR_HOMING_SLOWSPEED {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MOTOR_HOMING_SLOWSPEED", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___MOTOR_MOVE_ABS1D {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MOTOR_MOVE_ABS1D", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___MOTOR_MOVE_ABS2D {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MOTOR_MOVE_ABS2D", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___MOTOR_MOVE_ABS3D {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MOTOR_MOVE_ABS3D", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___MOTOR_MOVE_ABS4D {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MOTOR_MOVE_ABS4D", resourceCulture);
            }
        }

        public static string OBNELIN_SPICE3_CommandCode___MOTOR_MOVE_CMD {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCode___MOTOR_MOVE_CMD", resourceCulture);
            }
        }
    }
}
