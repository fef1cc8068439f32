#region using

using System.Collections.Generic;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using System.Xml.Serialization;
using Newtonsoft.Json;
using OBNELIN.Marker.Device.IlluminationController;
using OBNELIN.Marker.IlluminationControllersPlugin.Properties;

#endregion

namespace OBNELIN.Marker.IlluminationControllersPlugin.Base
{
    /// <summary>
    ///     Base plugin illumination controller.
    /// If you are developing a device driver plugin,you should
    /// use this class to inherit commonly used functionality.
    /// </summary>
    public abstract class BasePluginIlluminationController : BaseIlluminationController
    {

        #region Channel configuration data 

        /// <summary>
        /// Channel configuration data list.
        /// </summary>
        protected List<ChannelConfigurationData> _channelDataList = new List<ChannelConfigurationData>();

        /// <summary>
        ///     Channel configuration data list.
        /// </summary>
        public List<ChannelConfigurationData> ChannelDataList
        {
            get
            {
                return this._channelDataList;
            }
            set
            {
                // Assigning a new list renumbers every item so that each item's index matches its
                // position in the list.
                this._channelDataList = value;
                UpdateChannelIndex();
            }
        }

        /// <summary>
        /// Derived drivers connect to the given controller. The type of the returned object is
        /// defined by the driver.
        /// </summary>
        public abstract object Connect(IIlluminationController controller);

        #endregion

        /// <summary>
        /// Channel Configuration Data to be backed up
        /// </summary>
        private List<ChannelConfigurationData> _channelDataListBackup = new List<ChannelConfigurationData>();

        /// <summary>
        /// Backup Channel Configuration Data
        /// </summary>
        public List<ChannelConfigurationData> BackupChannelDataList() 
        {
            // Makes a new ChannelConfigurationData for every item through the copy constructor, so
            // later edits to the live items do not reach the backup.
            _channelDataListBackup = this.ChannelDataList.Select(b => new ChannelConfigurationData(b)).ToList();
            return _channelDataListBackup;
        }

        /// <summary>
        /// Restore Channel Configuration Data
        /// </summary>
        public List<ChannelConfigurationData> RestoreChannelDataList()
        {
            // The live list becomes the backup list object itself. This goes through the field,
            // not the property, so UpdateChannelIndex is not run here.
            this._channelDataList = _channelDataListBackup;
            return this._channelDataList;
        }

        /// <summary>
        /// Update Brightness Channel Index in attached to each brightness channel
        /// </summary>
        internal void UpdateChannelIndex()
        {
            // An index equals the item's position in the list. For example, the third item gets
            // index 2. An empty list leaves nothing to update.
            for (int i = 0; i < _channelDataList.Count; i++)
                this._channelDataList[i].SetChanelIndex(i);
        }

        public abstract IEnumerable<IIlluminationController> DiscoverControllers();
        /// <summary>
        /// Drivers write the named value to the given channel. isResultToRetrieve chooses whether
        /// the returned value is read back from the device.
        /// </summary>
        public abstract double SetControllerValue(int channelIndex, string name, double value, bool isBlocked, bool isResultToRetrieve = false, bool sendTrigger = false);
        public abstract ControllerData DownloadControllerDataFromController();
        public abstract ChannelConfigurationData DownloadChannelDataFromController(int channelIndex);
        public abstract ChannelStatusData DownloadChannelStatusDataFromController(int channelIndex);
        public abstract void UploadChannelDataToController(ChannelConfigurationData channelData, int channelIndex);
        /// <summary>
        /// A timeOut of 0 is the default, and drivers decide what zero means.
        /// </summary>
        public abstract double SetChannelBrightness(int channelIndex, double brightness, int timeOut = 0);
        public abstract void ResetInputData();

        /// <summary>
        /// Is this instance the settings dialog open?
        /// </summary>
        [JsonIgnore]
        internal bool IsSettingsDialogOpen { get; set; } = false;

        /// <summary>
        /// Is the IsSettingsDialogCancelled true?
        /// </summary>
        [JsonIgnore]
        internal bool IsSettingsDialogCancelled { get; set; } = false;

        /// <summary>
        /// Only overrides return true. A plain driver counts as a real device.
        /// </summary>
        public virtual bool IsVirtualDevice() { return false; }
        /// <summary>
        /// Falls back to the serial number only when ControllerID is null.
        /// </summary>
        public string GetInternalId() { return this.ControllerID  ??  this.SerialNumber; }

    }
}
