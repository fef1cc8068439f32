/*
 * Holds descriptive data about one Sapera camera device as plain settable properties, with no
 * checks on the values stored. Only ConfigFilePath and DisplayID derive values: the config path
 * prefixes a stored name with a directory built from the GENICAM_DOT_NET_V3_0_BIN64 environment
 * variable, and the display string, which ToString also returns, joins model and serial number.
 */
using System;
using System.Linq;
using DALSA.SaperaLT.SapClassBasic;

namespace OBNELIN.Marker.CamerasPlugin.TeledyneDalsaCamera
{
    public class DeviceInfo
    {
        /// <summary>
        /// Stored as a bare name; null means no config file, and the getter then returns null
        /// instead of a joined path.
        /// </summary>
        private string _configFilePath = null;
        private string _vendorName;
        private string _modelName;
        private string _version;
        private string _serverName;
        private string _serialNumber;
        private int _resourceIndex;
        private SapLocation _location;

        /// <summary>
        /// Evaluated once when the type is first used; if the environment variable is missing,
        /// Concat treats the null as empty, so the path starts at "/Services". Being public and
        /// static, a change here affects every instance.
        /// </summary>
        public static string _defaultConfigFilePath = string.Concat(Environment.GetEnvironmentVariable("GENICAM_DOT_NET_V3_0_BIN64"), "/Services/Aerial/CLProtocol/");
        public string VendorName
        {
            get
            {
                return _vendorName;
            }
            set
            {
                _vendorName = value;
            }
        }
        public string ModelName
        {
            get
            {
                return _modelName;
            }
            set
            {
                _modelName = value;
            }
        }
        public string Version
        {
            get
            {
                return _version;
            }
            set
            {
                _version = value;
            }
        }
        public string ServerName
        {
            get
            {
                return _serverName;
            }
            set
            {
                _serverName = value;
            }
        }
        public string SerialNumber
        {
            get
            {
                return _serialNumber;
            }
            set
            {
                _serialNumber = value;
            }
        }
        /// <summary>
        /// Example: with a stored name "cam.ccf" the result is the default directory followed
        /// directly by "cam.ccf"; the prefix already ends in a slash, so a name without a leading
        /// slash joins cleanly.
        /// </summary>
        public string ConfigFilePath
        {
            get
            {
                if (_configFilePath != null)
                    return _defaultConfigFilePath + _configFilePath;
                else
                    return null;
            }
            set
            {
                _configFilePath = value;
            }
        }
        /// <summary>
        /// Joins model and serial number with " (" between them; a null part is concatenated as
        /// empty text.
        /// </summary>
        public string DisplayID
        {
            get
            {
                return ModelName + " (" + SerialNumber;
            }
        }
        public int ResourceIndex
        {
            get
            {
                return _resourceIndex;
            }
            set
            {
                _resourceIndex = value;
            }
        }
        public SapLocation Location
        {
            get
            {
                return _location;
            }
            set
            {
                _location = value;
            }
        }

        public override string ToString()
        {
            return DisplayID;
        }
    }
}
