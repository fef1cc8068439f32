namespace OBNELIN.Marker.GUI.Renderer2D.Properties {
    
    
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        internal Resources() {
        }
        
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("OBNELIN.Marker.GUI.Renderer2D.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }
        
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Are you sure?.
        /// </summary>
        internal static string AreYouSure {
            get {
                return ResourceManager.GetString("AreYouSure", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Are you sure you want to delete the selected job items?.
        /// </summary>
        internal static string AreYouSureYouWantToDeleteTheSelectedJobItems {
            get {
                return ResourceManager.GetString("AreYouSureYouWantToDeleteTheSelectedJobItems", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Apply to {0} items.
        /// </summary>
        internal static string SetCustomJobElementValueConfirmAction {
            get {
                return ResourceManager.GetString("SetCustomJobElementValueConfirmAction", resourceCulture);
            }
        }
    }
}
