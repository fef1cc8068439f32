/*
 * Loads saved automation JSON into the automation already held by the holder in the serializer
 * context instead of creating one. The context must be a tuple of holder and bitmap cache before
 * ReadJson runs. Settings are copied straight from the JSON, and each listed image processing
 * element is populated in place by position. Result handlers then have their success port and
 * serial port automations refilled through the shared converter's PopulateChildJobElement.
 * Condition and plugin metadata are filled last by the shared converter's Populate, and WriteJson
 * steps itself out of the converter list while it writes.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.JobElement.ImageProcessing;
using SkiaSharp;

namespace OBNELIN.Marker.JobElement.Serialization
{
    /// <summary>
    /// Fills the automation already held in the context holder instead of creating one; existing
    /// image processing elements are matched to the JSON by index.
    /// </summary>
    internal class InstantiatedImageProcessingAutomationJsonConverter : BaseInstantiatedJobElementJsonConverter
    {
        /// <summary>
        /// Shared helper that fills condition and metadata and reconnects controllers for the
        /// automation and its nested port automations.
        /// </summary>
        private readonly ImageProcessingAutomationJsonConverter _imageProcessingAutomationJsonConverter;

        public InstantiatedImageProcessingAutomationJsonConverter(ImageProcessingAutomationJsonConverter imageProcessingAutomationJsonConverter)
        {
            _imageProcessingAutomationJsonConverter = imageProcessingAutomationJsonConverter;
        }

        public override bool CanConvert(System.Type objectType)
            => typeof(BaseImageProcessingAutomation).IsAssignableFrom(objectType);

        public override object ReadJson(JsonReader reader, System.Type objectType, object existingValue,
            JsonSerializer serializer)
        {
            // A JSON null returns null and leaves the holder's existing automation untouched.
            if (reader.TokenType is JsonToken.Null)
                return null;

            var jObject = JObject.Load(reader);
            // The cast throws if the context holds anything other than this holder and
            // bitmap-cache tuple.
            var jobElementHolder = ((System.ValueTuple<JobElementHolder, IDictionary<BaseMarkableBitmapGraphic, SKBitmap>>)serializer.Context.Context).Item1;

            // The holder must already contain an image processing automation, or this cast throws.
            var imageProcessingAutomation = (BaseImageProcessingAutomation)jobElementHolder.JobElement;

            // Settings
            imageProcessingAutomation.IsJobExpanded = (bool)jObject[nameof(BaseImageProcessingAutomation.IsJobExpanded)];
            // Unlike the fresh converter, these settings have no fallback, so a missing key
            // throws.
            imageProcessingAutomation.IsSettingsExpanded = (bool)jObject[nameof(BaseImageProcessingAutomation.IsSettingsExpanded)];
            imageProcessingAutomation.IsTestResultExpanded = (bool)jObject[nameof(BaseImageProcessingAutomation.IsTestResultExpanded)];
            imageProcessingAutomation.IsExecutionWithTimeout = (bool)jObject[nameof(BaseImageProcessingAutomation.IsExecutionWithTimeout)];
            imageProcessingAutomation.IsResultZoomEnabled = (bool)jObject[nameof(BaseImageProcessingAutomation.IsResultZoomEnabled)];
            imageProcessingAutomation.IsAutoTestWhenOpened = (bool?)jObject[nameof(BaseImageProcessingAutomation.IsAutoTestWhenOpened)] ?? false;
            // An unparsable or missing StoreImages value falls back to the enum member with value
            // 0.
            imageProcessingAutomation.StoreImages = (StoreImages)(System.Enum.TryParse(
                (string)jObject[nameof(BaseImageProcessingAutomation.StoreImages)], out StoreImages storeImage)
                ? (int)storeImage
                : 0);
            imageProcessingAutomation.StoreImagesPath = (string)jObject[nameof(BaseImageProcessingAutomation.StoreImagesPath)];
            // These three settings use plain casts here, while the fresh converter defaults them
            // to false when absent.
            imageProcessingAutomation.IsPickingModeButtonAvailable = (bool)jObject[nameof(BaseImageProcessingAutomation.IsPickingModeButtonAvailable)];
            imageProcessingAutomation.IsVerboseNotificationMode = (bool)jObject[nameof(BaseImageProcessingAutomation.IsVerboseNotificationMode)];
            imageProcessingAutomation.IsCameraFieldSizeToReduce = (bool)jObject[nameof(BaseImageProcessingAutomation.IsCameraFieldSizeToReduce)];

            // ImageProcessingElements
            var imageProcessingElements = jObject[nameof(BaseImageProcessingAutomation.UsedImageProcessingElements)]?.Children().ToList() ?? new List<JToken>();
            // Because the lookup above uses "?.", a missing element list yields an empty loop and
            // leaves every existing element as it is.
            for (int i = 0; i < imageProcessingElements.Count; i++)
            {
                JToken imageProcessingElement = imageProcessingElements[i];
                // The JSON must not list more elements than the automation already has, or
                // indexing throws; any extra existing elements are left as they are.
                var imageProcessingElementToFill = imageProcessingAutomation.UsedImageProcessingElements[i];
                // Populate writes only the members present in this JSON object onto the existing
                // element; other members keep their current values.
                serializer.Populate(imageProcessingElement.CreateReader(), imageProcessingElementToFill);

                if (imageProcessingElementToFill is BaseImageProcessingResultHandler resultHandler)
                {
                    // This list is filled by the calls below but not read afterwards.
                    var missingPortAutomationElements = new List<Metadata>();

                    var successPortAutomationJToken =
                        imageProcessingElement[nameof(BaseImageProcessingResultHandler.SuccessWritePortAutomation)];
                    var successSerialPortAutomationJToken =
                        imageProcessingElement[nameof(BaseImageProcessingResultHandler.SuccessWriteSerialPortAutomation)];
                    // The current success automations are wrapped in holders so
                    // PopulateChildJobElement fills them in place rather than creating new ones.
                    var successfulSetPortAutomationResult = new JobElementHolder();
                    // With a non-null holder, PopulateChildJobElement swaps the serializer context
                    // to this holder while the child is read, then restores the outer context.
                    successfulSetPortAutomationResult.SetJobElement(
                        resultHandler.SuccessWritePortAutomation);
                    var successfulSetSerialPortAutomationResult = new JobElementHolder();
                    successfulSetSerialPortAutomationResult.SetJobElement(
                        resultHandler.SuccessWriteSerialPortAutomation);

                    // The returned holders are ignored and the handler properties are not
                    // reassigned here, unlike the fresh converter. Because the context is the
                    // holder tuple rather than a dictionary, missing controllers and port mappings
                    // are not recorded during these calls.
                    _imageProcessingAutomationJsonConverter.PopulateChildJobElement(
                        successPortAutomationJToken, successfulSetPortAutomationResult, missingPortAutomationElements, serializer);
                    _imageProcessingAutomationJsonConverter.PopulateChildJobElement(
                        successSerialPortAutomationJToken, successfulSetSerialPortAutomationResult, missingPortAutomationElements, serializer);
                }
            }

            // JobElementHolder
            jobElementHolder.SetJobElement(imageProcessingAutomation);
            // The shown Populate fills Condition and PluginMetadata the same way whether this flag
            // is true or false.
            _imageProcessingAutomationJsonConverter.Populate(jObject, jobElementHolder, false, serializer);

            // This returns the same automation instance the holder held on entry, now filled.
            return jobElementHolder.JobElement;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // This converter is taken out during writing to avoid recursion and put back
            // afterwards.
            var me = serializer.Converters.First(x => x is InstantiatedImageProcessingAutomationJsonConverter);
            serializer.Converters.Remove(me);

            var automation = value as BaseImageProcessingAutomation;
            if (null != automation)
            {
                serializer.Serialize(writer, automation);
            }

            // Add appends, so after each write this converter sits at the end of the list and its
            // order among other converters can change.
            serializer.Converters.Add(me);
        }
    }
}
