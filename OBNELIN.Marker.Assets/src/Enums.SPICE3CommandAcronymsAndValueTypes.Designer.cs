namespace OBNELIN.Marker.Assets {
    public partial class Enums {
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___FSCT {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___FSCT", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___GTSAL {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___GTSAL", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___IC {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___IC", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___IVS {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___IVS", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___J3A {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___J3A", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___J3R {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___J3R", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___JA {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___JA", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___JAS3A {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___JAS3A", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___JASA {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___JASA", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___JD {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___JD", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___JDM {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___JDM", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___JLL {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___JLL", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___JR {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___JR", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___JS {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___JS", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___LF {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___LF", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___LN {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___LN", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___LOB {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___LOB", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___LOE {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___LOE", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___LOF {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___LOF", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___LON {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___LON", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___LONP {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___LONP", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___LOS {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___LOS", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___LW {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___LW", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___LY {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___LY", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___M3A {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___M3A", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___M3R {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___M3R", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___MA {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___MA", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___MACC {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___MACC", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___MAGS {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___MAGS", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___MC {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___MC", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___MCH {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___MCH", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___MD {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___MD", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___MFSTP {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___MFSTP", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___MFSTP3 {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___MFSTP3", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___MFSTR {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___MFSTR", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___MFWD {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___MFWD", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___MFWP {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___MFWP", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___MHACC {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___MHACC", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___MHFSPD {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___MHFSPD", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___MHMTHD {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___MHMTHD", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___MHOF {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___MHOF", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___MHOP {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___MHOP", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___MHSSPD {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___MHSSPD", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___MMA1D {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___MMA1D", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___MMA2D {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___MMA2D", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___MMA3D {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___MMA3D", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___MMA4D {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___MMA4D", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___MMR1D {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___MMR1D", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___MMR2D {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___MMR2D", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___MMR3D {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___MMR3D", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___MMR4D {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___MMR4D", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___MR {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___MR", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___MS {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___MS", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___MT {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___MT", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___MVEL {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___MVEL", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___NO {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___NO", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___PAS3A {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___PAS3A", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___PAS3R {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___PAS3R", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___PASA {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___PASA", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___PASR {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___PASR", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___PCA {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___PCA", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___PD {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___PD", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___PDA {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___PDA", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___PDP {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___PDP", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___PEC {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___PEC", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___PI {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___PI", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___PIL {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___PIL", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___PPT {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___PPT", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___PSP {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___PSP", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___PTC {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___PTC", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___PTL {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___PTL", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___PWR {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___PWR", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___PWRC {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___PWRC", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___PWSC {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___PWSC", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___SCF {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___SCF", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___SF {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___SF", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___SKAD {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___SKAD", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___SKDD {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___SKDD", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___SKET {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___SKET", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___SKLOF {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___SKLOF", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___SKLON {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___SKLON", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___SKMCH {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___SKMCH", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___SKWE {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___SKWE", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___SL {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___SL", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___SPMA {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___SPMA", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___SPMR {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___SPMR", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___SPR {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___SPR", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___SPSC {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___SPSC", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___STX {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___STX", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___STXL {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___STXL", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___SVR {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___SVR", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___SVRL {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___SVRL", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___SWI {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___SWI", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___SWIV {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___SWIV", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___TRA {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___TRA", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___UV2 {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___UV2", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___UV3 {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___UV3", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___VDP {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___VDP", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___VJD {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___VJD", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___VPD {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___VPD", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___WOBA {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___WOBA", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___WOBE {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___WOBE", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___WOBF {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___WOBF", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___WOBP {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___WOBP", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeAcronym___WS {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeAcronym___WS", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeFlags____1MotorAxes {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeFlags____1MotorAxes", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeFlags____2MotorAxes {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeFlags____2MotorAxes", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeFlags____3D {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeFlags____3D", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeFlags____3MotorAxes {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeFlags____3MotorAxes", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeFlags____4MotorAxes {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeFlags____4MotorAxes", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandCodeFlags____REL {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandCodeFlags____REL", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandValueType___Bool {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandValueType___Bool", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandValueType___Byte {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandValueType___Byte", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandValueType___ByteArr {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandValueType___ByteArr", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandValueType___Double {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandValueType___Double", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandValueType___DoubleArr {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandValueType___DoubleArr", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandValueType___Int16 {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandValueType___Int16", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandValueType___Int32 {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandValueType___Int32", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandValueType___Int64 {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandValueType___Int64", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandValueType___Invalid {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandValueType___Invalid", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandValueType___Point2D {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandValueType___Point2D", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandValueType___Point2DArr {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandValueType___Point2DArr", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandValueType___Point2DInt {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandValueType___Point2DInt", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandValueType___Point2DIntArr {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandValueType___Point2DIntArr", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandValueType___Point3D {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandValueType___Point3D", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandValueType___Point3DArr {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandValueType___Point3DArr", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandValueType___Point3DInt {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandValueType___Point3DInt", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandValueType___Point3DIntArr {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandValueType___Point3DIntArr", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandValueType___Point4D {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandValueType___Point4D", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandValueType___Point4DArr {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandValueType___Point4DArr", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandValueType___Point4DInt {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandValueType___Point4DInt", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandValueType___Point4DIntArr {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandValueType___Point4DIntArr", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandValueType___UInt16 {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandValueType___UInt16", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandValueType___UInt16Arr {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandValueType___UInt16Arr", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandValueType___UInt32 {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandValueType___UInt32", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandValueType___UInt64 {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandValueType___UInt64", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandValueTypeAcronym___Bool {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandValueTypeAcronym___Bool", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandValueTypeAcronym___Byte {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandValueTypeAcronym___Byte", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandValueTypeAcronym___ByteArr {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandValueTypeAcronym___ByteArr", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandValueTypeAcronym___F64 {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandValueTypeAcronym___F64", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandValueTypeAcronym___F64Arr {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandValueTypeAcronym___F64Arr", resourceCulture);
            }
        }
        
        public static string OBNELIN_SPICE3_CommandValueTypeAcronym___I16 {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.CommandValueTypeAcronym___I16", resourceCulture);
            }
        }
    }
}
