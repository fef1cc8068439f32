/*
 * Exposes further localized GUI texts as static read-only properties of GUIResources. Each getter
 * passes its own key and resourceCulture to ResourceManager.GetString and returns the result. The
 * properties share only those two members, need no call order and do not depend on one another.
 */
namespace OBNELIN.Marker.GUI.Common.Properties {
    // Keys the GUI uses that the other pieces of this class lack.
    public partial class GUIResources {
        /// <summary>
        /// Every getter below follows this pattern. The string literal, which here equals the
        /// property name, is the key. Renaming a property leaves the lookup unchanged, but editing
        /// a literal needs a matching entry in the resources.
        /// </summary>
        public static string JobmissingTooltip {
            get {
                // Nothing is cached: the lookup runs on every read. Text read after
                // resourceCulture changes therefore follows the new culture.
                return ResourceManager.GetString("JobmissingTooltip", resourceCulture);
            }
        }
        
        public static string JobnotuploadedyetTooltip {
            get {
                return ResourceManager.GetString("JobnotuploadedyetTooltip", resourceCulture);
            }
        }
        
        /// <summary>
        /// Unlike its neighbours, this key has no Tooltip suffix. Property and key still match,
        /// which is all the lookup relies on.
        /// </summary>
        public static string Jobuploadedanduptodate {
            get {
                return ResourceManager.GetString("Jobuploadedanduptodate", resourceCulture);
            }
        }
        
        public static string None {
            get {
                return ResourceManager.GetString("None", resourceCulture);
            }
        }
        
        public static string Porta {
            get {
                return ResourceManager.GetString("Porta", resourceCulture);
            }
        }
        
        public static string Portb {
            get {
                return ResourceManager.GetString("Portb", resourceCulture);
            }
        }
        
        public static string UploadedjobisoutofdateTooltip {
            get {
                return ResourceManager.GetString("UploadedjobisoutofdateTooltip", resourceCulture);
            }
        }
        
        public static string ChangingTransformationSettings {
            get {
                return ResourceManager.GetString("ChangingTransformationSettings", resourceCulture);
            }
        }
        
        public static string ClickAndTeachTakeImageFilter {
            get {
                return ResourceManager.GetString("ClickAndTeachTakeImageFilter", resourceCulture);
            }
        }
        
        public static string Edit {
            get {
                return ResourceManager.GetString("Edit", resourceCulture);
            }
        }
        
        public static string Enabled {
            get {
                return ResourceManager.GetString("Enabled", resourceCulture);
            }
        }
        
        public static string Error {
            get {
                return ResourceManager.GetString("Error", resourceCulture);
            }
        }
        
        public static string ErrorHandling {
            get {
                return ResourceManager.GetString("ErrorHandling", resourceCulture);
            }
        }
        
        public static string ExecutionTitle {
            get {
                return ResourceManager.GetString("ExecutionTitle", resourceCulture);
            }
        }
        
        public static string Executionnolaserconnected {
            get {
                return ResourceManager.GetString("Executionnolaserconnected", resourceCulture);
            }
        }
        
        public static string Executionnoscancontrollerconnected {
            get {
                return ResourceManager.GetString("Executionnoscancontrollerconnected", resourceCulture);
            }
        }
        
        public static string Exportingfilesfromuserornetworkfolders {
            get {
                return ResourceManager.GetString("Exportingfilesfromuserornetworkfolders", resourceCulture);
            }
        }
        
        public static string Exportsettings {
            get {
                return ResourceManager.GetString("Exportsettings", resourceCulture);
            }
        }
        
        public static string Filesnotrestoredtooriginallocation {
            get {
                return ResourceManager.GetString("Filesnotrestoredtooriginallocation", resourceCulture);
            }
        }
        
        public static string FocusFinderTitle {
            get {
                return ResourceManager.GetString("FocusFinderTitle", resourceCulture);
            }
        }
        
        /// <summary>
        /// The three validation category keys are read independently, so each needs its own entry
        /// in the resources.
        /// </summary>
        public static string JobAreaValidationCategory {
            get {
                return ResourceManager.GetString("JobAreaValidationCategory", resourceCulture);
            }
        }
        
        public static string JobSystemValidationCategory {
            get {
                return ResourceManager.GetString("JobSystemValidationCategory", resourceCulture);
            }
        }
        
        public static string JobTimeAndCountValidationCategory {
            get {
                return ResourceManager.GetString("JobTimeAndCountValidationCategory", resourceCulture);
            }
        }
        
        public static string Propertiessmall {
            get {
                return ResourceManager.GetString("Propertiessmall", resourceCulture);
            }
        }
        
        public static string SystemWorkflowError {
            get {
                return ResourceManager.GetString("SystemWorkflowError", resourceCulture);
            }
        }
        
        public static string TakeImageAutomationFileDialogTitle {
            get {
                return ResourceManager.GetString("TakeImageAutomationFileDialogTitle", resourceCulture);
            }
        }
        
        public static string Unique {
            get {
                return ResourceManager.GetString("Unique", resourceCulture);
            }
        }
        
        /// <summary>
        /// Like every other getter here, this one is static, so callers read it without an instance
        /// of GUIResources.
        /// </summary>
        public static string Editpowermapping {
            get {
                return ResourceManager.GetString("Editpowermapping", resourceCulture);
            }
        }
    }
}
