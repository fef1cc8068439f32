/*
 * Supplies the shared image-processing automation logic used by the Fresh converter. Serialize
 * writes an automation through the serializer, Populate copies Condition and PluginMetadata onto
 * an existing element, and PopulateChildJobElement rebuilds one nested job element from JSON.
 * While rebuilding, it looks up the element's IO or serial controller by short label through the
 * injected IDeviceManager. It also checks that the wanted port exists with matching direction and
 * size. Anything that cannot be resolved is recorded in a dictionary keyed by job element, but
 * only when the serializer's context object is such a dictionary.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.IOController;
using OBNELIN.Marker.Device.SerialController;
using OBNELIN.Marker.JobElement.ImageProcessing;
using OBNELIN.Shared;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace OBNELIN.Marker.JobElement.Serialization
{
    internal class ImageProcessingAutomationJsonConverter : BaseJsonJobElementConverter
    {
        /// <summary>
        /// Used to look up IO and serial controllers by type and short label while child elements
        /// are rebuilt.
        /// </summary>
        private readonly IDeviceManager _deviceManager;

        public ImageProcessingAutomationJsonConverter(IDeviceManager deviceManager)
        {
            _deviceManager = deviceManager;
        }

        public override void Serialize(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Values of any other type write nothing.
            if (value is not BaseImageProcessingAutomation automation)
                return;

            serializer.Serialize(writer, automation);
        }

        public override IList<Metadata> Populate(JObject jObject, JobElementHolder jobElementHolder, bool isFreshJobElement, JsonSerializer serializer)
        {
            // Condition and PluginMetadata are populated into the objects the element already
            // holds, so only their property values change.
            var conditionJToken = jObject[nameof(BaseJobElement.Condition)];
            serializer.Populate(conditionJToken.CreateReader(), jobElementHolder.JobElement.Condition);

            var pluginMetadataJToken = jObject[nameof(BaseJobElement.PluginMetadata)];
            serializer.Populate(pluginMetadataJToken.CreateReader(), jobElementHolder.JobElement.PluginMetadata);

            // The returned list is always empty; this method reports no missing elements.
            var missingJobElements =
                new List<Metadata>();
            return missingJobElements;
        }
        
        /// <summary>
        /// Rebuilds one nested job element and returns the holder it used. With a null holder it
        /// deserializes into a new temporary holder. With a given holder it routes deserialization
        /// into that holder through the serializer context.
        /// </summary>
        internal JobElementHolder PopulateChildJobElement(JToken childJobElementHolderObject, JobElementHolder childJobElementHolder, IList<Metadata> missingJobElements, JsonSerializer serializer)
        {
            bool createTmpJobElementHolder = null == childJobElementHolder;
            var tmpJobElementHolder = new JobElementHolder();

            BaseJobElement jobElement;
            Metadata jobElementMetadata = null;
            var jobElementJToken = childJobElementHolderObject[nameof(JobElementHolder.JobElement)];
            // The missing-controller and port-mapping map comes from the serializer context; when
            // the context holds anything else, such as the holder tuple, this is null and nothing
            // gets recorded.
            var missingPortmappingsMap = serializer.Context.Context as IDictionary<object, IList<object>>;

            // The token may wrap the element under a JobElement key or be the element itself; both
            // shapes are accepted.
            if (null == jobElementJToken)
                jobElementJToken = childJobElementHolderObject;

            // Tokens without $ref are full element definitions whose metadata can be read; $ref
            // tokens are resolved by the serializer's reference handling through the untyped
            // Deserialize.
            if (null == jobElementJToken["$ref"])
            {
                jobElementMetadata = jobElementJToken[nameof(BaseJobElement.PluginMetadata)].ToObject<Metadata>(serializer);

                var initContext = serializer.Context;
                if (false == createTmpJobElementHolder)
                {
                    // The current context must hold the holder and bitmap-cache tuple here, or the
                    // cast throws. The new context puts the caller's holder in Item1, so
                    // Instantiated converters fill that holder, and carries over Item2, the bitmap
                    // cache.
                    var initContextTuple = (ValueTuple<JobElementHolder, IDictionary<BaseMarkableBitmapGraphic, SKBitmap>>)initContext.Context;
                    serializer.Context =
                            new StreamingContext(StreamingContextStates.All, new ValueTuple<JobElementHolder, IDictionary<BaseMarkableBitmapGraphic, SKBitmap>>(childJobElementHolder, initContextTuple.Item2));
                    tmpJobElementHolder = childJobElementHolder;
                }

                // Deserializing as BaseJobElement lets the registered converters choose how the
                // concrete element is read.
                jobElement = serializer.Deserialize<BaseJobElement>(jobElementJToken.CreateReader());
                if (createTmpJobElementHolder)
                    tmpJobElementHolder.SetJobElement(jobElement);

                // The outer context is restored right after deserializing, so later reads see the
                // original holder again.
                if (false == createTmpJobElementHolder)
                    serializer.Context = initContext;
            }
            else
            {
                jobElement = (BaseJobElement)serializer.Deserialize(jobElementJToken.CreateReader());
                if (createTmpJobElementHolder)
                    tmpJobElementHolder.SetJobElement(jobElement);
            }

            // A failed child is recorded by its metadata, which is still null in the $ref branch,
            // and all controller steps below are skipped.
            if (null == jobElement)
            {
                missingJobElements.Add(jobElementMetadata);
                return tmpJobElementHolder;
            }

            // A holder-level Condition controller, if saved, is looked up as an IO controller by
            // short label and set on the holder's condition. An unknown label is recorded as a
            // (BaseIOController, label) tuple.
            var tmpConditionController =
                childJobElementHolderObject[nameof(JobElementHolder.Condition)]?["Controller"]
                    ?.ToObject<Metadata>(serializer);
            if (null != tmpConditionController)
            {
                var device = _deviceManager.GetDevice(typeof(BaseIOController), tmpConditionController.ShortLabel) as BaseIOController;
                if (null != device)
                    tmpJobElementHolder.Condition.Controller = device;
                else if (null != missingPortmappingsMap)
                    AddToMissingElementsMap(missingPortmappingsMap, jobElement, new List<object> { new Tuple<Type, string>(typeof(BaseIOController), tmpConditionController.ShortLabel) });
            }

            // The element's own Condition controller is looked up by label alone and set only when
            // found; a miss here is not recorded.
            var conditionController =
                jobElementJToken[nameof(JobElementHolder.Condition)]?["Controller"]
                    ?.ToObject<Metadata>(serializer);
            if (null != conditionController)
            {
                var device = _deviceManager.GetDevice(conditionController.ShortLabel) as BaseIOController;
                if (null != device)
                    jobElement.Condition.Controller = device;
            }

            // InheritsFrom returns a tuple whose Item1 tells whether the type derives from the
            // open generic BasePortAutomation<>.
            var isPortAutomation = Shared.Extensions.InheritsFrom(jobElement.GetType(), typeof(BasePortAutomation<>)).Item1;
            if (isPortAutomation)
            {
                var controllerMetada = jobElementJToken["Controller"]
                ?.ToObject<Metadata>(serializer);
                if (null != controllerMetada)
                {
                    var wantedIOControllerName = controllerMetada.ShortLabel;
                    PortDefinition wantedPortDefinition = null;
                    // Only write-port and wait-for-external-start automations supply a port
                    // definition; other port automations keep null and skip the port-mapping
                    // check.
                    switch (jobElement)
                    {
                        case BaseWritePortAutomation writePortAutomation:
                            wantedPortDefinition = writePortAutomation.PortDefinition;
                            break;
                        case BaseWaitForExternalStartAutomation waitForExternalStartAutomation:
                            wantedPortDefinition = waitForExternalStartAutomation.PortDefinition;
                            break;
                    }

                    // Stays true unless the controller is found, which tells
                    // CheckOnMissingPortmapping to report the port without consulting a device.
                    var isIOControllerMissing = true;
                    var device =
                        _deviceManager.GetDevice(
                            typeof(BaseIOController),
                            controllerMetada.ShortLabel) as BaseIOController;
                    if (null != device)
                    {
                        isIOControllerMissing = false;
                        switch (jobElement)
                        {
                            case BaseWritePortAutomation writePortAutomation:
                                writePortAutomation.Controller = device;
                                break;
                            case BaseWaitForExternalStartAutomation waitForExternalStartAutomation:
                                waitForExternalStartAutomation.Controller = device;
                                break;

                        }
                    }
                    else if (null != missingPortmappingsMap)
                        AddToMissingElementsMap(missingPortmappingsMap, jobElement, new List<object> { new Tuple<Type, string>(typeof(BaseIOController), controllerMetada.ShortLabel) });

                    // The port check runs only when there is both a port definition and a map to
                    // record into.
                    if (null != wantedPortDefinition && null != missingPortmappingsMap)
                        CheckOnMissingPortmapping(isIOControllerMissing, jobElement,
                            wantedIOControllerName, wantedPortDefinition, missingPortmappingsMap);
                }
            }

            // Serial write automations are matched separately, resolved against
            // BaseSerialController, and get no port-mapping check.
            var isSerialPortAutomation = jobElement is BaseWriteSerialPortAutomation;
            if (isSerialPortAutomation)
            {
                var controllerMetada = jobElementJToken["Controller"]
                ?.ToObject<Metadata>(serializer);
                if (null != controllerMetada)
                {
                    var device =
                        _deviceManager.GetDevice(typeof(BaseSerialController),
                            controllerMetada.ShortLabel) as BaseSerialController;
                    if (null != device)
                    {
                        var writeSerialPortAutomation = (BaseWriteSerialPortAutomation)jobElement;
                        writeSerialPortAutomation.Controller = device;
                    }
                    else if (null != missingPortmappingsMap)
                    {
                        var writeSerialPortAutomation = (BaseWriteSerialPortAutomation)jobElement;
                        AddToMissingElementsMap(missingPortmappingsMap, writeSerialPortAutomation, new List<object> { new Tuple<Type, string>(typeof(BaseSerialController), controllerMetada.ShortLabel) });
                    }
                }
            }

            return tmpJobElementHolder;
        }

        /// <summary>
        /// Records a missing port mapping for the element. If the controller is missing, the bare
        /// port name is recorded. Otherwise a port counts as present only when one port matches
        /// name, direction and size together.
        /// </summary>
        private void CheckOnMissingPortmapping(
            bool isIOControllerMissing,
            BaseJobElement je,
            string wantedIOControllerName,
            PortDefinition portDefinition,
            IDictionary<object, IList<object>> missingPortmappingsMap)
        {
            var wantedPortmappingName = portDefinition.Name;
            var wantedPortDirection = portDefinition.Direction;
            var wantedPortSize = portDefinition.PortSize;

            if (isIOControllerMissing)
            {
                AddMissingPortmappingDuple(je, wantedIOControllerName,
                    wantedPortmappingName, missingPortmappingsMap);
            }
            else
            {
                // The device is fetched again because only the missing flag was passed in; if this
                // lookup returns null, nothing is recorded.
                var device = (BaseIOController)_deviceManager.GetDevice(typeof(BaseIOController), wantedIOControllerName);
                if (null != device)
                {
                    // A port with the right name but another direction or size is filtered out
                    // here, so it counts as missing.
                    var portmappingNames = device.Ports.Where(x => x.Name == wantedPortmappingName && x.Direction == wantedPortDirection && x.PortSize == wantedPortSize).Select(x => x.Name).ToList();
                    if (false == portmappingNames.Contains(wantedPortmappingName))
                    {
                        // The recorded name then carries the expected values, e.g. a port named
                        // Start is stored as "Start (direction, Port size: size)", with the
                        // direction and size printed by ToString.
                        wantedPortmappingName += $" ({wantedPortDirection.ToString()}, Port size: {wantedPortSize.ToString()})";
                        AddMissingPortmappingDuple(je, wantedIOControllerName,
                            wantedPortmappingName, missingPortmappingsMap);
                    }
                }
            }
        }

        /// <summary>
        /// Adds a (controller name, port name) pair to the element's entry and creates the entry on
        /// first use; repeated calls append, so duplicates are kept.
        /// </summary>
        private void AddMissingPortmappingDuple(BaseJobElement je, string wantedIOControllerName, string missingPortmappingName, IDictionary<object, IList<object>> missingPortmappingsMap)
        {
            var tuple = new Tuple<string, string>(wantedIOControllerName, missingPortmappingName);

            if (missingPortmappingsMap.ContainsKey(je))
                missingPortmappingsMap[je].Add(tuple);
            else
                missingPortmappingsMap[je] = new List<object> { tuple };
        }

        /// <summary>
        /// Merges the entries for one element. An existing list gets the new items appended;
        /// otherwise the passed list itself becomes the stored value, so later additions for that
        /// element land in it.
        /// </summary>
        internal static void AddToMissingElementsMap(IDictionary<object, IList<object>> missingDeviceControllers, BaseJobElement je, List<object> missingElementsOfJobElement)
        {
            if (missingDeviceControllers.ContainsKey(je))
                missingDeviceControllers[je].AddRange(missingElementsOfJobElement);
            else
                missingDeviceControllers[je] = missingElementsOfJobElement;
        }
    }
}
