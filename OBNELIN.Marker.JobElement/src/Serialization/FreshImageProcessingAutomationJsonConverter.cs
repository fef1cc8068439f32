/*
 * Reads a saved image-processing automation into a newly created instance, and writes one back out
 * through the serializer. ReadJson loads the JSON object and creates the automation from its
 * PluginMetadata via JobElementManager. It then copies the flag settings and rebuilds each used
 * image-processing element; for result handlers it also rebuilds the success port and serial-port
 * automations, using the injected ImageProcessingAutomationJsonConverter. Finally it wraps the
 * automation in a JobElementHolder so that the same converter can fill Condition and
 * PluginMetadata. WriteJson takes itself out of the serializer's converter list for the duration
 * of the nested Serialize call.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Device.IOController;
using OBNELIN.Marker.Device.SerialController;
using OBNELIN.Marker.JobElement.ImageProcessing;

namespace OBNELIN.Marker.JobElement.Serialization
{
    internal class FreshImageProcessingAutomationJsonConverter : BaseFreshJobElementJsonConverter
    {
        /// <summary>
        /// Shared helper that rebuilds the nested port automations and fills Condition and
        /// PluginMetadata; every non-null read goes through it.
        /// </summary>
        private readonly ImageProcessingAutomationJsonConverter _imageProcessingAutomationJsonConverter;

        public FreshImageProcessingAutomationJsonConverter(ImageProcessingAutomationJsonConverter imageProcessingAutomationJsonConverter)
        {
            _imageProcessingAutomationJsonConverter = imageProcessingAutomationJsonConverter;
        }
        
        /// <summary>
        /// Matches the base automation type and every type derived from it, so derived automations
        /// are read and written through this converter too.
        /// </summary>
        public override bool CanConvert(System.Type objectType)
            => typeof(BaseImageProcessingAutomation).IsAssignableFrom(objectType);

        public override object ReadJson(JsonReader reader, System.Type objectType, object existingValue,
            JsonSerializer serializer)
        {
            // A JSON null yields null before any element is created.
            if (reader.TokenType is JsonToken.Null)
                return null;

            var jObject = JObject.Load(reader);

            // try to get metadata and to create fresh job element
            var metadata = jObject[nameof(BaseJobElement.PluginMetadata)].ToObject<Metadata>(serializer);
            // The concrete type comes from the saved plugin metadata rather than from objectType;
            // the cast throws if the created element is not an image-processing automation.
            var automation = (BaseImageProcessingAutomation)this.JobElementManager.Create(metadata);

            // Settings
            automation.IsJobExpanded = (bool)jObject[nameof(BaseImageProcessingAutomation.IsJobExpanded)];
            // IsJobExpanded, IsTestResultExpanded, IsExecutionWithTimeout and IsResultZoomEnabled
            // use plain bool casts, so those keys must be present with boolean values; the keys
            // read as bool? fall back to false when absent or null.
            automation.IsSettingsExpanded = (bool?)jObject[nameof(BaseImageProcessingAutomation.IsSettingsExpanded)] ?? false;
            automation.IsTestResultExpanded = (bool)jObject[nameof(BaseImageProcessingAutomation.IsTestResultExpanded)];
            automation.IsExecutionWithTimeout = (bool)jObject[nameof(BaseImageProcessingAutomation.IsExecutionWithTimeout)];
            automation.IsResultZoomEnabled = (bool)jObject[nameof(BaseImageProcessingAutomation.IsResultZoomEnabled)];
            automation.IsAutoTestWhenOpened = (bool?)jObject[nameof(BaseImageProcessingAutomation.IsAutoTestWhenOpened)] ?? false;
            // A missing or null StoreImages string, or one that names no member, makes TryParse
            // fail and gives the enum value 0; a matching name or numeric string is used as
            // parsed.
            automation.StoreImages = (StoreImages)(System.Enum.TryParse(
                (string)jObject[nameof(BaseImageProcessingAutomation.StoreImages)], out StoreImages storeImage)
                ? (int)storeImage
                : 0);
            automation.StoreImagesPath = (string)jObject[nameof(BaseImageProcessingAutomation.StoreImagesPath)];
            automation.IsPickingModeButtonAvailable =
                (bool?)jObject[nameof(BaseImageProcessingAutomation.IsPickingModeButtonAvailable)] ?? false;
            automation.IsVerboseNotificationMode =
                (bool?)jObject[nameof(BaseImageProcessingAutomation.IsVerboseNotificationMode)] ?? false;
            automation.IsCameraFieldSizeToReduce =
                (bool?)jObject[nameof(BaseImageProcessingAutomation.IsCameraFieldSizeToReduce)] ?? false;

            // ImageProcessingElements
            var imageProcessingElements = jObject[nameof(BaseImageProcessingAutomation.UsedImageProcessingElements)]
            !.Children().ToList();
            // Elements are recreated in array order by CreateAndAdd from their own metadata, then
            // Populate copies their remaining properties from the same token.
            foreach (var imageProcessingElement in imageProcessingElements)
            {
                var imageProcessingMetadata =
                    imageProcessingElement[nameof(BaseJobElement.PluginMetadata)].ToObject<Metadata>(serializer);
                var createdImageProcessingElement = automation.CreateAndAdd(imageProcessingMetadata);
                serializer.Populate(imageProcessingElement.CreateReader(), createdImageProcessingElement);

                // Result handlers also get their success port and serial-port automations rebuilt
                // from their own JSON tokens.
                if (createdImageProcessingElement is BaseImageProcessingResultHandler resultHandler)
                {
                    // Collects the metadata of nested elements that could not be deserialized;
                    // both calls share it and it is dropped after each iteration.
                    var missingPortAutomationElements = new List<Metadata>();

                    var successPortAutomationJToken =
                        imageProcessingElement[nameof(BaseImageProcessingResultHandler.SuccessWritePortAutomation)];
                    var successSerialPortAutomationJToken =
                        imageProcessingElement[nameof(BaseImageProcessingResultHandler.SuccessWriteSerialPortAutomation)];
                    
                    // Passing null as holder makes PopulateChildJobElement use a new temporary
                    // holder and leave the serializer context as it is.
                    var successfulSetPortAutomationResult =
                        _imageProcessingAutomationJsonConverter.PopulateChildJobElement(
                            successPortAutomationJToken, null, missingPortAutomationElements, serializer);

                    var successfulSetSerialPortAutomationResult =
                        _imageProcessingAutomationJsonConverter.PopulateChildJobElement(
                            successSerialPortAutomationJToken, null, missingPortAutomationElements, serializer);
                    
                    // These casts require the saved child types to derive from the write-port and
                    // write-serial-port base types.
                    resultHandler.SuccessWritePortAutomation = (BaseWritePortAutomation)successfulSetPortAutomationResult.JobElement;
                    resultHandler.SuccessWriteSerialPortAutomation = (BaseWriteSerialPortAutomation)successfulSetSerialPortAutomationResult.JobElement;
                }
            }
            
            // JobElementHolder
            var jobElementHolder = new JobElementHolder();
            jobElementHolder.SetJobElement(automation);
            // Runs after all elements are rebuilt and fills Condition and PluginMetadata of the
            // automation in place; its returned missing-element list is ignored.
            _imageProcessingAutomationJsonConverter.Populate(jObject, jobElementHolder, true, serializer);
            return jobElementHolder.JobElement;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Removing itself keeps the nested Serialize call from selecting this converter again
            // through CanConvert and recursing; it is added back afterwards.
            var me = serializer.Converters.First(x => x is FreshImageProcessingAutomationJsonConverter);
            serializer.Converters.Remove(me);

            // Any value that is not an image-processing automation writes nothing.
            var automation = value as BaseImageProcessingAutomation;
            if (null != automation)
            {
                serializer.Serialize(writer, automation);
            }

            serializer.Converters.Add(me);
        }
    }
}
