/*
 * Holds a group of device controller metadata for data binding, along with the filter choices
 * offered for it. Setting InterfaceType to the full base laser controller type name installs three
 * filter entries, and any other value leaves Filters unchanged. Only Filter raises change
 * notification, through SetProperty.
 */
using System;
using System.Collections.Generic;
using Metadata = OBNELIN.Marker.Common.Metadata;
using Prism.Mvvm;

namespace OBNELIN.Marker.GUI.Plugin
{
    public class DeviceControllerMetadataGroup: BindableBase
    {
        private string _interfaceType;
        public string InterfaceType 
        {
            get => _interfaceType;
            set
            {
                _interfaceType = value;
                // The match is on the exact full type name string, so a subclass name or a short
                // name installs no filters.
                if(value == "OBNELIN.Marker.Device.LaserController.BaseLaserController")
                    Filters = new List<Tuple<string, string>>
                    {
                        new ("All", ""),                        
                        new ("Generic", "Generic"),                        
                        new ("Brand", "!Generic"),                                                
                    };
            }
        }
        public IList<Metadata> DeviceControllerMetadatas { get; set; }
        public IList<Tuple<string, string>> Filters { get; set; }
        public Tuple<string, string> Filter { get => _filter;
            set => SetProperty(ref _filter, value);}

        /// <summary>
        /// This default has the same values as the laser list's first entry but is a separate Tuple
        /// instance, so the two are equal by value but not by reference.
        /// </summary>
        private Tuple<string, string> _filter = new("All", "");
    }
}
