namespace OBNELIN.Shared.Resources {
    /// <summary>
    ///   Eine stark typisierte Ressourcenklasse zum Suchen von lokalisierten Zeichenfolgen usw.
    /// </summary>
    // Diese Klasse wurde von der StronglyTypedResourceBuilder automatisch generiert
    // -Klasse über ein Tool wie ResGen oder Visual Studio automatisch generiert.
    // Um einen Member hinzuzufügen oder zu entfernen, bearbeiten Sie die .ResX-Datei und führen Sie dann ResGen
    // mit der /str-Option erneut aus, oder Sie erstellen Ihr VS-Projekt neu.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Strings {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Strings() {
        }
        
        /// <summary>
        ///   Gibt die zwischengespeicherte ResourceManager-Instanz zurück, die von dieser Klasse verwendet wird.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("OBNELIN.Shared.Resources.Strings", typeof(Strings).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Überschreibt die CurrentUICulture-Eigenschaft des aktuellen Threads für alle
        ///   Ressourcenzuordnungen, die diese stark typisierte Ressourcenklasse verwenden.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Disabled ähnelt.
        /// </summary>
        public static string Disabled {
            get {
                return ResourceManager.GetString("Disabled", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Enabled ähnelt.
        /// </summary>
        public static string Enabled {
            get {
                return ResourceManager.GetString("Enabled", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Ext.-Time in µs ähnelt.
        /// </summary>
        public static string Extensiontimeµs {
            get {
                return ResourceManager.GetString("Extensiontimeµs", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Format white space separated values of  ist LaserOn Length [mm} SegLength [mm] 1 2 25 1 ähnelt.
        /// </summary>
        public static string Formatwhitespaceseparatedvaluesofonofflengthsegquot3251quot {
            get {
                return ResourceManager.GetString("Formatwhitespaceseparatedvaluesofonofflengthsegquot3251quot", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die No ähnelt.
        /// </summary>
        public static string No {
            get {
                return ResourceManager.GetString("No", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die GUI ähnelt.
        /// </summary>
        public static string OBNELIN_Marker_Common_LicenceFeature___GUI {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.Common.LicenceFeature___GUI", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die No special feature ähnelt.
        /// </summary>
        public static string OBNELIN_Marker_Common_LicenceFeature___None {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.Common.LicenceFeature___None", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Process Data Analyzer (Optional) ähnelt.
        /// </summary>
        public static string OBNELIN_Marker_Common_LicenceFeature___ProzessDataAnalyzer {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.Common.LicenceFeature___ProzessDataAnalyzer", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die SDK ähnelt.
        /// </summary>
        public static string OBNELIN_Marker_Common_LicenceFeature___SDK {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.Common.LicenceFeature___SDK", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die SDK Optimize ähnelt.
        /// </summary>
        public static string OBNELIN_Marker_Common_LicenceFeature___SDKOptimize {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.Common.LicenceFeature___SDKOptimize", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die weldMARK job definition converter ähnelt.
        /// </summary>
        public static string OBNELIN_Marker_Common_LicenceFeature___weldMARKJobDefinitionConverter {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.Common.LicenceFeature___weldMARKJobDefinitionConverter", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Hardware Dongle ähnelt.
        /// </summary>
        public static string OBNELIN_Marker_Common_LicenceType___Dongle {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.Common.LicenceType___Dongle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die SecureAxis Software Licence ähnelt.
        /// </summary>
        public static string OBNELIN_Marker_Common_LicenceType___Software {
            get {
                return ResourceManager.GetString("OBNELIN.Marker.Common.LicenceType___Software", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Select bitmap for conturing ähnelt.
        /// </summary>
        public static string Selectbitmap {
            get {
                return ResourceManager.GetString("Selectbitmap", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die X ähnelt.
        /// </summary>
        public static string X {
            get {
                return ResourceManager.GetString("X", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Y ähnelt.
        /// </summary>
        public static string Y {
            get {
                return ResourceManager.GetString("Y", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Yes ähnelt.
        /// </summary>
        public static string Yes {
            get {
                return ResourceManager.GetString("Yes", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Z ähnelt.
        /// </summary>
        public static string Z {
            get {
                return ResourceManager.GetString("Z", resourceCulture);
            }
        }
    }
}
