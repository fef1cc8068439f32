namespace OBNELIN.Marker.GUI.Common.Properties {
    public partial class GUIResources {
        
        public static string WrongIpAddress {
            get {
                return ResourceManager.GetString("WrongIpAddress", resourceCulture);
            }
        }
        
        public static string X {
            get {
                return ResourceManager.GetString("X", resourceCulture);
            }
        }
        
        public static string Xbracketed {
            get {
                return ResourceManager.GetString("Xbracketed", resourceCulture);
            }
        }
        
        public static string Xordinate {
            get {
                return ResourceManager.GetString("Xordinate", resourceCulture);
            }
        }
        
        public static string XPosition {
            get {
                return ResourceManager.GetString("XPosition", resourceCulture);
            }
        }
        
        public static string Y {
            get {
                return ResourceManager.GetString("Y", resourceCulture);
            }
        }
        
        public static string Yes {
            get {
                return ResourceManager.GetString("Yes", resourceCulture);
            }
        }
        
        public static string Yordinate {
            get {
                return ResourceManager.GetString("Yordinate", resourceCulture);
            }
        }

        public static string Yposition {
            get {
                return ResourceManager.GetString("Yposition", resourceCulture);
            }
        }
        
        public static string Z {
            get {
                return ResourceManager.GetString("Z", resourceCulture);
            }
        }

        public static string ZeroPowerAfterExecution {
            get {
                return ResourceManager.GetString("ZeroPowerAfterExecution", resourceCulture);
            }
        }
        
        public static string Zoom {
            get {
                return ResourceManager.GetString("Zoom", resourceCulture);
            }
        }
        
        public static string Zoomasync {
            get {
                return ResourceManager.GetString("Zoomasync", resourceCulture);
            }
        }
        
        public static string ZoomAsyncAbbr {
            get {
                return ResourceManager.GetString("ZoomAsyncAbbr", resourceCulture);
            }
        }

        public static string Zoomin {
            get {
                return ResourceManager.GetString("Zoomin", resourceCulture);
            }
        }

        public static string ZoominTooltip {
            get {
                return ResourceManager.GetString("ZoominTooltip", resourceCulture);
            }
        }

        public static string Zoomout {
            get {
                return ResourceManager.GetString("Zoomout", resourceCulture);
            }
        }
        
        public static string ZoomoutTooltip {
            get {
                return ResourceManager.GetString("ZoomoutTooltip", resourceCulture);
            }
        }
        
        public static string Zoomtoallitems {
            get {
                return ResourceManager.GetString("Zoomtoallitems", resourceCulture);
            }
        }
        
        public static string ZoomtoallitemsTooltip {
            get {
                return ResourceManager.GetString("ZoomtoallitemsTooltip", resourceCulture);
            }
        }
        
        public static string Zoomtocursorselection {
            get {
                return ResourceManager.GetString("Zoomtocursorselection", resourceCulture);
            }
        }
        
        public static string ZoomtocursorselectionTooltip {
            get {
                return ResourceManager.GetString("ZoomtocursorselectionTooltip", resourceCulture);
            }
        }
        
        public static string Zoomtoselecteditems {
            get {
                return ResourceManager.GetString("Zoomtoselecteditems", resourceCulture);
            }
        }
        
        public static string ZoomtoselecteditemsTooltip {
            get {
                return ResourceManager.GetString("ZoomtoselecteditemsTooltip", resourceCulture);
            }
        }
        
        public static string ZoomToTileTooltip {
            get {
                return ResourceManager.GetString("ZoomToTileTooltip", resourceCulture);
            }
        }
        
        public static string Zoomtoworkspacef4 {
            get {
                return ResourceManager.GetString("Zoomtoworkspacef4", resourceCulture);
            }
        }
        
        public static string Zoomtoworkspacef4Tooltip {
            get {
                return ResourceManager.GetString("Zoomtoworkspacef4Tooltip", resourceCulture);
            }
        }

        public static string ZRange {
            get {
                return ResourceManager.GetString("ZRange", resourceCulture);
            }
        }
    }
}
