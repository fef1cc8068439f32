/*
 * Reads and writes a device configuration as a JSON array of device objects, using Newtonsoft.Json
 * with a contract resolver and converters obtained from InstanceResolver at construction. Writing
 * serializes the whole device list in one call, and scan controllers emit only the plugin metadata
 * of their laser controller and scan heads. Reading resolves each element's plugin metadata to a
 * concrete type, creates and populates the device, patches some legacy fields and hands the device
 * to the registration delegate. A later pass links scan controllers and cameras to their
 * sub-devices by matching short labels.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.DependencyFactory;
using OBNELIN.Marker.Device.Camera;
using OBNELIN.Marker.Device.IlluminationController;
using OBNELIN.Marker.Device.IOController;
using OBNELIN.Marker.Device.LaserController;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.Device.ScanHead;
using OBNELIN.Marker.Device.SerialController;
using OBNELIN.Marker.Profile.Model;
using LaserOutputMode = OBNELIN.Marker.Profile.Model.LaserOutputMode;

namespace OBNELIN.Marker.Device.Serialization
{
    internal class JsonDeviceConfigurationConverter : BaseDeviceConfigurationConverter
    {
        /******************************************************************************************/
        #region Members
        /******************************************************************************************/

        private IDictionary<Type, IDictionary<string, Type>> _pluginStringTypeMap;
        /// <summary>
        /// Four device-specific converters come first, then the common set. Newtonsoft uses the
        /// first converter whose CanConvert accepts a type, so these four take precedence over any
        /// common converter for the same type.
        /// </summary>
        private JsonConverter[] _jsonConverters;
        private DeviceConfigurationJsonContractResolver _contractResolver;
        /// <summary>
        /// Kept out of _jsonConverters and appended only when populating devices on read. This
        /// makes a device's laser controller and scan head values get consumed as metadata instead
        /// of being built as new objects.
        /// </summary>
        private ScanControllerSubDevicesJsonConverter _subDevicesJsonConverter;

        #endregion

        /******************************************************************************************/
        #region Constructors
        /******************************************************************************************/

        public JsonDeviceConfigurationConverter()
        {
            SerializationType = "json";
            // Serialize and Deserialize read the fields filled here, so this runs in the
            // constructor.
            InjectDependencies();
        }

        #endregion

        /******************************************************************************************/
        #region Methods - Private
        /******************************************************************************************/

        private void InjectDependencies()
        {
            // Two-level map from a plugin's source type to its type names and their concrete
            // device types. DoDeserialize looks up SourceType first, then Type.
            _pluginStringTypeMap = InstanceResolver.Create<IDictionary<Type, IDictionary<string, Type>>>();
            _contractResolver = InstanceResolver.Create<DeviceConfigurationJsonContractResolver>();
            JsonConverter[] commonConverters = InstanceResolver.Create<JsonConverter[]>();
            // With, say, 3 common converters the array has 7 entries: indexes 0 to 3 hold the
            // device-specific converters and 4 to 6 hold the copied common ones.
            _jsonConverters = new JsonConverter[commonConverters.Length + 4];
            _jsonConverters[0] = InstanceResolver.Create<ScanControllerJsonConverter>();
            _jsonConverters[1] = InstanceResolver.Create<LaserProfileJsonConverter>();
            _jsonConverters[2] = InstanceResolver.Create<CameraJsonConverter>();
            _jsonConverters[3] = InstanceResolver.Create<CalibrationJsonConverter>();
            commonConverters.CopyTo(_jsonConverters, 4);
            _subDevicesJsonConverter = InstanceResolver.Create<ScanControllerSubDevicesJsonConverter>();
        }

        #endregion

        /******************************************************************************************/
        #region Methods - Public
        /******************************************************************************************/

        public override string ReadSerializationVersion(Stream sourceStream)
        {
            // Returns String.Empty without reading sourceStream.
            return String.Empty;
        }

        /// <summary>
        /// The full JSON text is built in memory and then written as UTF-8. The writer is created
        /// with leaveOpen set to true, so targetStream stays open for the caller, and disposing the
        /// writer flushes the text.
        /// </summary>
        public override void Serialize(IList<BaseDeviceController> devices, Stream targetStream)
        {
            string serializeDevices = DoSerialize(devices);

            using(StreamWriter writer = new StreamWriter(targetStream, Encoding.UTF8, 1024, true))
            {
                writer.Write(serializeDevices);
            }
        }

        /// <summary>
        /// Reads the entire stream into a string before parsing. The StreamReader is not created
        /// with leaveOpen, so disposing it also closes sourceStream.
        /// </summary>
        public override Tuple<IList<BaseDeviceController>, IList<Metadata>> Deserialize(Stream sourceStream, Action<BaseDeviceController> registrationDelegate)
        {
            string serializeDevices;
            using(StreamReader reader = new StreamReader(sourceStream))
            {
                serializeDevices = reader.ReadToEnd();
            }
            return DoDeserialize(serializeDevices, registrationDelegate);
        }

        #endregion
        /******************************************************************************************/
        #region Methods - Private
        /******************************************************************************************/

        private string DoSerialize(IList<BaseDeviceController> deviceMap)
        {
            // Each element's converter is chosen by its runtime type, so scan controllers pass
            // through ScanControllerJsonConverter and store their laser controller and scan heads
            // as metadata labels, which DoDeserialize reads back to relink them.
            string result = JsonConvert.SerializeObject(deviceMap, Formatting.Indented, new JsonSerializerSettings()
                                                                                        {
                                                                                            ContractResolver = _contractResolver,
                                                                                            Converters = _jsonConverters
                                                                                        });
            // Written as serialized, so backslashes stay doubled and an escaped newline or quote
            // loads back unchanged.
            return result;
        }

        /// <summary>
        /// The loop creates every device and records sub-device references as short labels. The
        /// passes after it link those labels once all devices exist, so for linking the order of
        /// elements in the array does not matter.
        /// </summary>
        private Tuple<IList<BaseDeviceController>, IList<Metadata>> DoDeserialize(string serializedDeviceConfiguration, Action<BaseDeviceController> registrationDelegate)
        {
            IList<BaseDeviceController> devices = new List<BaseDeviceController>();
            // For each scan controller this holds the labels of its laser controller, its scan
            // heads in slot order, and its IO and serial controllers. An absent reference is kept
            // as an empty string.
            IDictionary<BaseScanController, (string LaserController, List<string> ScanHeads, string IOController, string SerialController)> scanControllerSubDeviceMap = new Dictionary<BaseScanController, (string LaserController, List<string> ScanHeads, string IOController, string SerialController)>();
            // These lookups are keyed by each device's own PluginMetadata ShortLabel.
            // Dictionary.Add throws ArgumentException if two devices of the same kind share a
            // label.
            IDictionary<string, BaseLaserController> laserControllers = new Dictionary<string, BaseLaserController>();
            IDictionary<string, BaseIOController> ioControllers = new Dictionary<string, BaseIOController>();
            IDictionary<string, BaseSerialController> serialControllers = new Dictionary<string, BaseSerialController>();
            IDictionary<string, BaseScanHead> scanHeads = new Dictionary<string, BaseScanHead>();
            IDictionary<BaseCamera, string> cameraMap = new Dictionary<BaseCamera, string>();
            IDictionary<string, BaseIlluminationController> illumControllers = new Dictionary<string, BaseIlluminationController>();
            // Files written with collapsed backslashes (C:\data) are no valid JSON; only for them
            // is every backslash doubled before parsing, as such files were always read.
            JArray serializedDevices;
            try
            {
                serializedDevices = JArray.Parse(serializedDeviceConfiguration);
            }
            catch (JsonReaderException)
            {
                // This is reached only when the text as given fails to parse. If the doubled text
                // also fails, the JsonReaderException from this second parse reaches the caller.
                serializedDevices = JArray.Parse(serializedDeviceConfiguration.Replace(@"\", @"\\"));
            }
            // Collects the PluginMetadata of elements whose SourceType or Type cannot be resolved.
            // Such elements are never created, populated or registered.
            IList<Metadata> unsupportedElements = new List<Metadata>();

            foreach(JToken serializedDevice in serializedDevices)
            {
                JToken deviceToken = serializedDevice["PluginMetadata"];
                Metadata deviceMetadata = deviceToken.ToObject<Metadata>();
                deviceMetadata.Type = deviceToken["Type"].ToObject<string>();
                deviceMetadata.SourceType = deviceToken["SourceType"].ToObject<string>();
                // Type.GetType returns null when the name cannot be resolved. The element is then
                // reported as unsupported instead of failing the whole load.
                Type sourceType = Type.GetType(deviceMetadata.SourceType);
                if(sourceType == null)
                {
                    unsupportedElements.Add(deviceMetadata);
                    continue;
                }

                IDictionary<string, Type> pluginTypeMap = _pluginStringTypeMap[sourceType];
                if (!pluginTypeMap.ContainsKey(deviceMetadata.Type))
                {
                    unsupportedElements.Add(deviceMetadata);
                    continue;
                }

                Type deviceType = pluginTypeMap[deviceMetadata.Type];
                BaseDeviceController deviceInstance = CreateDevice(deviceMetadata.ShortLabel, deviceType);

                // This is the JSON text of this one element. It is used by PopulateObject and by
                // the plain substring checks for legacy fields further down.
                string serializedDeviceString = serializedDevice.ToString();

                // The sub-devices of a scan controller may appear later in the array, so only
                // their labels are recorded here.
                if(deviceInstance is BaseScanController scanController)
                {
                    string laserControllerId = string.Empty;
                    string iOControllerId = string.Empty;
                    string serialControllerId = string.Empty;
                    // From here on, deviceMetadata is reused inside this branch. The other
                    // branches still see the element's own PluginMetadata.
                    deviceMetadata = serializedDevice["LaserController"]?.ToObject<Metadata>();
                    if (deviceMetadata != null)
                        laserControllerId = deviceMetadata.ShortLabel;
                    List<string> scanHeadIds = new List<string>();
                    // Null entries are skipped, so later labels move down a slot. For example,
                    // [null, A] yields [A], and A is later assigned to slot 0.
                    List<JToken> scanheadTokens = serializedDevice["ScanHeads"].Children().ToList();
                    for (int i = 0; i < scanheadTokens.Count; i++)
                    {
                        deviceMetadata = scanheadTokens[i].ToObject<Metadata>();
                        if (deviceMetadata != null)
                            scanHeadIds.Add(deviceMetadata.ShortLabel);
                    }
                    deviceMetadata = serializedDevice["IOController"]?.ToObject<Metadata>();
                    if (deviceMetadata != null)
                        iOControllerId = deviceMetadata.ShortLabel;
                    deviceMetadata = serializedDevice["SerialController"]?.ToObject<Metadata>();
                    if (deviceMetadata != null)
                        serialControllerId = deviceMetadata.ShortLabel;
                    scanControllerSubDeviceMap.Add(scanController, (laserControllerId, scanHeadIds, iOControllerId, serialControllerId));
                }
                else if(deviceInstance is BaseCamera camera)
                {
                    string scanheadId = String.Empty;
                    deviceMetadata = serializedDevice["ScanHead"]?.ToObject<Metadata>();
                    if (deviceMetadata != null)
                        scanheadId = deviceMetadata.ShortLabel;
                    // A camera without a ScanHead reference is still recorded, with an empty label
                    // that the linking pass skips.
                    cameraMap.Add(camera, scanheadId);
                }
                else if(deviceInstance is BaseIlluminationController illumcontroller)
                    illumControllers.Add(deviceMetadata.ShortLabel, illumcontroller);
                else if (deviceInstance is BaseLaserController laserController)
                    laserControllers.Add(deviceMetadata.ShortLabel, laserController);
                else if (deviceInstance is BaseScanHead scanHead)
                    scanHeads.Add(deviceMetadata.ShortLabel, scanHead);
                else if (deviceInstance is BaseIOController ioController)
                    ioControllers.Add(deviceMetadata.ShortLabel, ioController);
                else if (deviceInstance is BaseSerialController serialController)
                    serialControllers.Add(deviceMetadata.ShortLabel, serialController);

                // The converters are copied with the sub-device converter appended. That converter
                // reads LaserController and ScanHeads values as metadata and returns null for
                // them, and the linking pass later sets the real references.
                JsonConverter[] jsonConverters = new JsonConverter[_jsonConverters.Length + 1];
                _jsonConverters.CopyTo(jsonConverters, 0);
                jsonConverters[_jsonConverters.Length] = _subDevicesJsonConverter;

                // PopulateObject fills the instance already created, so the concrete plugin type
                // chosen above is kept.
                JsonConvert.PopulateObject(serializedDeviceString, deviceInstance, new JsonSerializerSettings()
                                                                                        {
                                                                                            ContractResolver = _contractResolver,
                                                                                            Converters = jsonConverters
                                                                                        });

                // An axis array whose length is not six is copied into a new six-element array, so
                // [true, false, true] becomes [true, false, true, false, false, false]. Contains
                // searches the element's whole JSON text, not only property names.
                if(deviceInstance is BaseScanHead scanHeadInstance)
                {
                    if (serializedDeviceString.Contains("DisableAxes"))
                    {
                        bool[] disableAxes = serializedDevice["DisableAxes"]?.ToObject<bool[]>();
                        if (disableAxes.Length != 6)
                        {
                            scanHeadInstance.DisableAxes = new bool[6];
                            disableAxes.CopyTo(scanHeadInstance.DisableAxes, 0);
                        }
                    }
                    if (serializedDeviceString.Contains("DisableAxesOnPreview"))
                    {
                        bool[] disableAxesonPreview = serializedDevice["DisableAxesOnPreview"]?.ToObject<bool[]>();
                        if (disableAxesonPreview.Length != 6)
                        {
                            scanHeadInstance.DisableAxesOnPreview = new bool[6];
                            disableAxesonPreview.CopyTo(scanHeadInstance.DisableAxesOnPreview, 0);
                        }
                    }
                }

                // When the text contains no OutputMode, the output mode follows the controller's
                // features: LSK if the LSK flag is set, otherwise Analog.
                if (deviceInstance is BaseLaserController laserControllerInstance)
                {
                    if (!serializedDeviceString.Contains("OutputMode"))
                        laserControllerInstance.LaserProfile.OutputMode = laserControllerInstance.Features.HasFlag(LaserControllerFeatureType.LSK) ? LaserOutputMode.LSK : LaserOutputMode.Analog;
                    // This applies to a file that has SecondaryPowerTarget but no
                    // SimmerPowerTarget, on a controller with PowerRegulation. A
                    // SecondaryPowerTarget of X becomes a SimmerPowerTarget of X, and
                    // SecondaryPowerTarget is reset to None.
                    if (serializedDeviceString.Contains("SecondaryPowerTarget") && !serializedDeviceString.Contains("SimmerPowerTarget") && laserControllerInstance.Features.HasFlag(LaserControllerFeatureType.PowerRegulation))
                    {
                        laserControllerInstance.LaserProfile.SimmerPowerTarget = laserControllerInstance.LaserProfile.SecondaryPowerTarget;
                        laserControllerInstance.LaserProfile.SecondaryPowerTarget = PowerTarget.None;
                    }
                }

                devices.Add(deviceInstance);
                // The delegate runs for each device right after it is populated, before the
                // linking passes. At that point the file's sub-device references are not yet
                // assigned to scan controllers or cameras.
                registrationDelegate?.Invoke(deviceInstance);
            }

            // A label that is blank or matches no device of that kind leaves the reference
            // unchanged without error.
            foreach(BaseScanController scanController in scanControllerSubDeviceMap.Keys)
            {
                var ids = scanControllerSubDeviceMap[scanController];
                if (!string.IsNullOrWhiteSpace(ids.LaserController) && laserControllers.ContainsKey(ids.LaserController))
                    scanController.LaserController = laserControllers[ids.LaserController];
                // Slots are filled by list index up to MaxScanHeads. With MaxScanHeads 2 and
                // labels [A, B, C], A goes to slot 0, B to slot 1, and C is ignored.
                for (int i = 0; i < Math.Min(scanController.MaxScanHeads, ids.ScanHeads.Count); i++)
                {
                    if (!string.IsNullOrWhiteSpace(ids.ScanHeads[i]) && scanHeads.ContainsKey(ids.ScanHeads[i]))
                        scanController.AssignScanHead(scanHeads[ids.ScanHeads[i]], i);
                }
                if (!string.IsNullOrWhiteSpace(ids.IOController) && ioControllers.ContainsKey(ids.IOController))
                    scanController.IOController = ioControllers[ids.IOController];
                if (!string.IsNullOrWhiteSpace(ids.SerialController) && serialControllers.ContainsKey(ids.SerialController))
                    scanController.SerialController = serialControllers[ids.SerialController];
            }

            foreach (BaseCamera camera in cameraMap.Keys)
            {
                // TryGetValue always succeeds here because the loop walks the map's own keys; only
                // the scan head lookup can miss.
                if(cameraMap.TryGetValue(camera, out string scanheadId))
                {
                    if (!string.IsNullOrWhiteSpace(scanheadId))
                    {
                        if (scanHeads.TryGetValue(scanheadId, out BaseScanHead scanhead))
                            camera.ScanHead = scanhead;
                    }
                }
            }

            return Tuple.Create(devices, unsupportedElements);
        }

        #endregion
    }
}
