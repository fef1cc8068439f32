namespace OBNELIN.Marker.Assets {
    /// <summary>
    ///   Eine stark typisierte Ressourcenklasse zum Suchen von lokalisierten Zeichenfolgen usw.
    /// </summary>
    // Diese Klasse wurde von der StronglyTypedResourceBuilder automatisch generiert
    // -Klasse über ein Tool wie ResGen oder Visual Studio automatisch generiert.
    // Um einen Member hinzuzufügen oder zu entfernen, bearbeiten Sie die .ResX-Datei und führen Sie dann ResGen
    // mit der /str-Option erneut aus, oder Sie erstellen Ihr VS-Projekt neu.
    public partial class Enums {

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Limit3_1Fall ähnelt.
        /// </summary>
        public static string OBNELIN_SPICE3_Sfr3Bits___Limit3_1Fall {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.Sfr3Bits___Limit3_1Fall", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Limit3_1Rise ähnelt.
        /// </summary>
        public static string OBNELIN_SPICE3_Sfr3Bits___Limit3_1Rise {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.Sfr3Bits___Limit3_1Rise", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die None ähnelt.
        /// </summary>
        public static string OBNELIN_SPICE3_Sfr3Bits___None {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.Sfr3Bits___None", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Sfr0 ähnelt.
        /// </summary>
        public static string OBNELIN_SPICE3_SfRegister___Sfr0 {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.SfRegister___Sfr0", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Sfr1 ähnelt.
        /// </summary>
        public static string OBNELIN_SPICE3_SfRegister___Sfr1 {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.SfRegister___Sfr1", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Sfr2 ähnelt.
        /// </summary>
        public static string OBNELIN_SPICE3_SfRegister___Sfr2 {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.SfRegister___Sfr2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Sfr3 ähnelt.
        /// </summary>
        public static string OBNELIN_SPICE3_SfRegister___Sfr3 {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.SfRegister___Sfr3", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die MarkEndOfFrame ähnelt.
        /// </summary>
        public static string OBNELIN_SPICE3_SyncMode___MarkEndOfFrame {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.SyncMode___MarkEndOfFrame", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die MarkEndOfWord ähnelt.
        /// </summary>
        public static string OBNELIN_SPICE3_SyncMode___MarkEndOfWord {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.SyncMode___MarkEndOfWord", resourceCulture);
            }
        }

        

        public static string OBNELIN_SPICE3_SyncMode___MarkPostWord
        {
            get
            {
                return ResourceManager.GetString("OBNELIN.SPICE3.SyncMode___MarkPostWord", resourceCulture);
            }
        }

        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die SyncPerFrame ähnelt.
        /// </summary>
        public static string OBNELIN_SPICE3_SyncMode___SyncPerFrame {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.SyncMode___SyncPerFrame", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die SyncPerWord ähnelt.
        /// </summary>
        public static string OBNELIN_SPICE3_SyncMode___SyncPerWord {
            get {
                return ResourceManager.GetString("OBNELIN.SPICE3.SyncMode___SyncPerWord", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die None ähnelt.
        /// </summary>
        public static string System_IO_Ports_Handshake___None {
            get {
                return ResourceManager.GetString("System.IO.Ports.Handshake___None", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die RequestToSend ähnelt.
        /// </summary>
        public static string System_IO_Ports_Handshake___RequestToSend {
            get {
                return ResourceManager.GetString("System.IO.Ports.Handshake___RequestToSend", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die RequestToSendXOnXOff ähnelt.
        /// </summary>
        public static string System_IO_Ports_Handshake___RequestToSendXOnXOff {
            get {
                return ResourceManager.GetString("System.IO.Ports.Handshake___RequestToSendXOnXOff", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die XOnXOff ähnelt.
        /// </summary>
        public static string System_IO_Ports_Handshake___XOnXOff {
            get {
                return ResourceManager.GetString("System.IO.Ports.Handshake___XOnXOff", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Even ähnelt.
        /// </summary>
        public static string System_IO_Ports_Parity___Even {
            get {
                return ResourceManager.GetString("System.IO.Ports.Parity___Even", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Mark ähnelt.
        /// </summary>
        public static string System_IO_Ports_Parity___Mark {
            get {
                return ResourceManager.GetString("System.IO.Ports.Parity___Mark", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die None ähnelt.
        /// </summary>
        public static string System_IO_Ports_Parity___None {
            get {
                return ResourceManager.GetString("System.IO.Ports.Parity___None", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Odd ähnelt.
        /// </summary>
        public static string System_IO_Ports_Parity___Odd {
            get {
                return ResourceManager.GetString("System.IO.Ports.Parity___Odd", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Space ähnelt.
        /// </summary>
        public static string System_IO_Ports_Parity___Space {
            get {
                return ResourceManager.GetString("System.IO.Ports.Parity___Space", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die None ähnelt.
        /// </summary>
        public static string System_IO_Ports_StopBits___None {
            get {
                return ResourceManager.GetString("System.IO.Ports.StopBits___None", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die One ähnelt.
        /// </summary>
        public static string System_IO_Ports_StopBits___One {
            get {
                return ResourceManager.GetString("System.IO.Ports.StopBits___One", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die OnePointFive ähnelt.
        /// </summary>
        public static string System_IO_Ports_StopBits___OnePointFive {
            get {
                return ResourceManager.GetString("System.IO.Ports.StopBits___OnePointFive", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Two ähnelt.
        /// </summary>
        public static string System_IO_Ports_StopBits___Two {
            get {
                return ResourceManager.GetString("System.IO.Ports.StopBits___Two", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die LeftToRight ähnelt.
        /// </summary>
        public static string System_Windows_FlowDirection___LeftToRight {
            get {
                return ResourceManager.GetString("System.Windows.FlowDirection___LeftToRight", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die RightToLeft ähnelt.
        /// </summary>
        public static string System_Windows_FlowDirection___RightToLeft {
            get {
                return ResourceManager.GetString("System.Windows.FlowDirection___RightToLeft", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Clockwise ähnelt.
        /// </summary>
        public static string System_Windows_Media_SweepDirection___Clockwise {
            get {
                return ResourceManager.GetString("System.Windows.Media.SweepDirection___Clockwise", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Counterclockwise ähnelt.
        /// </summary>
        public static string System_Windows_Media_SweepDirection___Counterclockwise {
            get {
                return ResourceManager.GetString("System.Windows.Media.SweepDirection___Counterclockwise", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Absolute ähnelt.
        /// </summary>
        public static string System_Windows_Media_ToleranceType___Absolute {
            get {
                return ResourceManager.GetString("System.Windows.Media.ToleranceType___Absolute", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Relative ähnelt.
        /// </summary>
        public static string System_Windows_Media_ToleranceType___Relative {
            get {
                return ResourceManager.GetString("System.Windows.Media.ToleranceType___Relative", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Endless.
        /// </summary>
        public static string OBNELIN_Marker_Profile_Model_MarkOnTheFlyMode___Endless {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.Profile.Model.MarkOnTheFlyMode___Endless", resourceCulture);
            }
        }
    }
}
