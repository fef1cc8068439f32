/*
 * Rebuilds the children of a flow job element from a JSON holder object and attaches each rebuilt
 * child to devices that the device manager finds by their saved short label. Populate walks the
 * holder's "Children" tokens and passes each one to PopulateChildJobElement. That method picks a
 * deserialization branch from the type named in the child's plugin metadata and binds the child's
 * controllers, scan head, cameras and lights. Populate then fills each child holder from JSON and
 * checks its condition's port mapping, and it fills the flow element and holder last. Children
 * that cannot be rebuilt are returned as metadata. Missing devices and ports go into a dictionary
 * read from the serializer context, keyed by element or by camera or light owner, holding
 * Tuple<Type, string> device entries and Tuple<string, string> port-mapping entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OBNELIN.Marker.Assets;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.Camera;
using OBNELIN.Marker.Device.IlluminationController;
using OBNELIN.Marker.Device.IOController;
using OBNELIN.Marker.Device.LaserController;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.Device.ScanHead;
using OBNELIN.Marker.Device.SerialController;
using OBNELIN.Marker.JobElement.ImageProcessing;
using OBNELIN.Shared;
using SkiaSharp;

namespace OBNELIN.Marker.JobElement.Serialization
{
    /// <summary>
    /// Rebuilds a flow job element and its child holders from JSON, reattaching each child to
    /// installed devices. Missing children are returned as metadata; missing devices and port
    /// mappings are recorded in the dictionary passed through the serializer context.
    /// </summary>
    internal class FlowJobElementJsonJobElementConverter : BaseJsonJobElementConverter
    {
        /// <summary>
        /// Every device this converter attaches comes from this manager. Some lookups use only the
        /// label; others also narrow the lookup by device type.
        /// </summary>
        private readonly IDeviceManager _deviceManager;

        /// <summary>
        /// The device manager is the only dependency; no lookup happens until Populate runs.
        /// </summary>
        public 
            FlowJobElementJsonJobElementConverter
        (
            IDeviceManager deviceManager
        )
        {
            _deviceManager = deviceManager;
        }

        /// <summary>
        /// Reading only; calling this always throws.
        /// </summary>
        public override void Serialize
        (
            JsonWriter writer, 
            object value, 
            JsonSerializer serializer
        ) =>
            throw new NotImplementedException();

        /// <summary>
        /// With isFreshJobElement true, children are created and appended to the holder. With it
        /// false, the JSON children are matched by index to the holder's existing children, so both
        /// lists must have the same length and order.
        /// </summary>
        public override IList<Metadata> Populate 
        (
            JObject jobElementHolderObject, 
            JobElementHolder jobElementHolder, 
            bool isFreshJobElement, 
            JsonSerializer serializer
        )
        {
            // Collects the metadata of each child whose element came back null. Nested flows add
            // their own missing children to this list through PopulateChildJobElement.
            var missingJobElements = new List<Metadata>();
            // The map is shared through the serializer context so nested flows report into one
            // dictionary. A local map is used when the context holds something else, and then
            // whatever it collects is not seen by the caller.
            var missingJobElmDevsAndPortmappingsMap = (serializer.Context.Context 
                as IDictionary<object, IList<object>>);
            if (missingJobElmDevsAndPortmappingsMap == null)
            {
                missingJobElmDevsAndPortmappingsMap = new Dictionary<object, IList<object>>();
            }
            // A null holder gives an empty list, and no part of the JSON is read.
            if (jobElementHolder == null)
            {
                return missingJobElements;
            }
            // The cast throws InvalidCastException when the holder carries an element that is not
            // a BaseFlowJobElement.
            var jobElement = (BaseFlowJobElement)jobElementHolder.JobElement;
            // Throws when "Children" is absent; an empty array leaves the holder with no children.
            var childJobElementHolderObjects = jobElementHolderObject["Children"].Children().ToList();
            // Each holder object gets its job element from the parallel "JobElement.Children"
            // array at the same index, so PopulateChildJobElement can read both from one token.
            // This assumes both arrays have the same length.
            for (var i = 0; i < childJobElementHolderObjects.Count; i++)
            {
                var childJobElementHolder = childJobElementHolderObjects[i];
                // The child tokens are changed in place, so the JObject passed in gains a
                // "JobElement" property on every child holder token.
                childJobElementHolder["JobElement"] = jobElementHolderObject["JobElement"]["Children"][i];
            }
            // In non-fresh mode index i is read from this list for every JSON child. Fewer
            // existing children than JSON children makes the List indexer throw
            // ArgumentOutOfRangeException.
            var existingChildJobElementHolders = jobElementHolder.Children.ToList();
            for (var i = 0; i < childJobElementHolderObjects.Count; i++)
            {
                var childJobElementHolderObject = childJobElementHolderObjects[i];
                // In fresh mode the returned holder carries the rebuilt element and is appended
                // below. In non-fresh mode the returned holder serves only as the source of the
                // key used for missing-device lookups.
                var childJobElementHolder = PopulateChildJobElement(
                    childJobElementHolderObject, 
                    isFreshJobElement ? null : existingChildJobElementHolders[i], 
                    isFreshJobElement, 
                    missingJobElements, 
                    serializer
                );
                // A child whose element could not be rebuilt is not added and is skipped, since it
                // is already reported as missing.
                if (childJobElementHolder?.JobElement != null && isFreshJobElement)
                {
                    jobElementHolder.AddJobElementHolder(childJobElementHolder);
                }
                else if (isFreshJobElement)
                {
                    continue;
                }
                // Fills the child holder's own properties, such as Condition, from the child
                // token. In fresh mode the holder just appended is the last child.
                serializer.Populate(
                    childJobElementHolderObject.CreateReader(),
                    isFreshJobElement ? jobElementHolder.Children.Last() : existingChildJobElementHolders[i]
                );
                // The condition is read after Populate so it reflects the values stored in the
                // JSON.
                var condition = (isFreshJobElement 
                    ? jobElementHolder.Children.Last() 
                    : existingChildJobElementHolders[i]).Condition;
                // A child with no active condition, or with no port definition, needs no
                // port-mapping check.
                if (!condition.UseCondition || condition.PortDefinition == null)
                {
                    continue;
                }
                // A null controller means the saved IO controller was not found when the child was
                // rebuilt. Its saved name is then looked up from the entries recorded for that
                // child.
                var controller = condition.Controller;
                // This is the label reported when no recorded IO controller name is found for the
                // child.
                string wantedIOControllerName = "unknown IO controller";
                bool isIOControllerMissing = (controller == null);
                if (isIOControllerMissing)
                {
                    wantedIOControllerName = GetMissingIOControllerName(
                        missingJobElmDevsAndPortmappingsMap, childJobElementHolder?.JobElement);
                }
                // A present controller is passed by its current short label, and
                // CheckOnMissingPortmapping looks it up again through the device manager.
                string wantedIOControllerOrName = isIOControllerMissing 
                    ? wantedIOControllerName
                    : controller.PluginMetadata.ShortLabel;
                // Example: the condition port is "Reset", Output, size 8, and the controller is
                // found but has no such port. The pair (label, "Reset (Output, Port size: 8)") is
                // then recorded under the child element.
                CheckOnMissingPortmapping(
                    isIOControllerMissing,
                    childJobElementHolder?.JobElement,
                    wantedIOControllerOrName,
                    condition.PortDefinition,
                    missingJobElmDevsAndPortmappingsMap
                );
            }
            // The flow element and its holder are populated last, after every child is in place.
            serializer.Populate(
                jobElementHolderObject["JobElement"].CreateReader(),
                jobElement
            );
            serializer.Populate(
                jobElementHolderObject.CreateReader(),
                jobElementHolder
            );
            // This list can contain null entries, because "$ref" children that resolve to null add
            // their metadata, which is null.
            return missingJobElements;
        }

        /// <summary>
        /// Returns the name recorded for the element's missing IO controller, or "unknown IO
        /// controller" when none is recorded. Every entry in the element's list is cast to
        /// Tuple&lt;Type, string&gt;, so a port-mapping entry (Tuple&lt;string, string&gt;) placed
        /// before it makes the cast throw.
        /// </summary>
        private string GetMissingIOControllerName(
            IDictionary<object, IList<object>> missingJobElmDevsAndPortmappingsMap, 
            BaseJobElement je
        )
        {
            // With a Dictionary map, a null element makes ContainsKey throw ArgumentNullException
            // once the map is non-empty.
            if (missingJobElmDevsAndPortmappingsMap == null 
                || missingJobElmDevsAndPortmappingsMap.Count == 0
                || !missingJobElmDevsAndPortmappingsMap.ContainsKey(je))
            {
                return "unknown IO controller";
            }

            // The entries are copied with ToList, so the loop reads a snapshot.
            var missingPortmappingsList = missingJobElmDevsAndPortmappingsMap[je].ToList();

            foreach (var missingPortmappingDuple in missingPortmappingsList)
            {
                var duple = (Tuple<Type, string>)missingPortmappingDuple;
                // The first IO controller entry wins. Within one PopulateChildJobElement call, the
                // holder-condition entry is recorded before any port-automation entry, so it is
                // found first when both exist.
                if (duple.Item1 == typeof(BaseIOController))
                {
                    return duple.Item2;
                }
            }
            return "unknown IO controller";
        }

        /// <summary>
        /// Records a port mapping as missing when the controller is missing or has no port that
        /// matches name, direction and size. When the controller name does not resolve here,
        /// nothing is recorded.
        /// </summary>
        private void CheckOnMissingPortmapping(
            bool isIOControllerMissing,
            BaseJobElement je,
            string wantedIOControllerName,
            PortDefinition portDefinition,
            IDictionary<object, IList<object>> missingPortmappingsMap
        )
        {
            // A port matches only if its name, direction and size all equal these three values.
            string wantedPortmappingName = portDefinition.Name;
            PortDirection wantedPortDirection = portDefinition.Direction;
            int wantedPortSize = portDefinition.PortSize;

            if (isIOControllerMissing)
            {
                // With no controller to inspect, the bare port name is recorded, without the
                // direction and size suffix that is added further down.
                AddMissingPortmappingDuple(je, wantedIOControllerName, wantedPortmappingName, missingPortmappingsMap);
                return;
            }
            // The hard cast throws InvalidCastException if the device returned for this label is
            // not a BaseIOController.
            var ioController = 
                (BaseIOController)_deviceManager.GetDevice(typeof(BaseIOController), wantedIOControllerName);
            if (ioController == null)
            {
                return;
            }
            // Selecting names and testing Contains is true exactly when some port matches all
            // three fields. For example, a port "Start" with Output direction does not satisfy a
            // wanted Input "Start".
            var availablePortmappingNames = ioController.Ports.Where(x => 
                x.Name == wantedPortmappingName 
                && x.Direction == wantedPortDirection
                && x.PortSize == wantedPortSize).Select(x => x.Name).ToList();
            if (availablePortmappingNames.Contains(wantedPortmappingName))
            {
                return;
            }
            // Direction and size are added so the report tells apart ports that share a name, e.g.
            // "Start (Input, Port size: 1)".
            wantedPortmappingName = wantedPortmappingName
                + " ("
                + wantedPortDirection.ToString()
                + ", Port size: "
                + wantedPortSize.ToString()
                + ")";
            AddMissingPortmappingDuple(je, wantedIOControllerName, wantedPortmappingName, missingPortmappingsMap);
        }

        /// <summary>
        /// Appends a (controller name, port mapping) pair to the element's entry, creating the
        /// entry on first use.
        /// </summary>
        private void AddMissingPortmappingDuple(
            BaseJobElement je,
            string wantedIOControllerName,
            string missingPortmappingName,
            IDictionary<object, IList<object>> missingPortmappingsMap
        )
        {
            // Port-mapping entries hold two strings. Device entries carry a Type first, so code
            // reading a list must check which kind each entry is.
            var duple = new Tuple<string, string>(wantedIOControllerName, missingPortmappingName);
            if (missingPortmappingsMap.ContainsKey(je))
            {
                missingPortmappingsMap[je].Add(duple);
            }
            else
            {
                missingPortmappingsMap[je] = new List<object> { duple };
            }
        }

        /// <summary>
        /// Rebuilds one child holder. "$ref" tokens are resolved by the serializer's reference
        /// handling and get no type dispatch. Missing devices are recorded against the child
        /// element or camera/light key, not the holder.
        /// </summary>
        private JobElementHolder PopulateChildJobElement 
        (
            JToken childJobElementHolderObject, 
            JobElementHolder childJobElementHolder,
            bool isFreshJobElement,
            IList<Metadata> missingJobElements, 
            JsonSerializer serializer
        )
        {
            // Fresh children start from this new holder. Below it is replaced by the existing
            // holder or by a nested flow's holder.
            var result = new JobElementHolder();
            BaseJobElement childJobElement;

            // This stays null for "$ref" children, because their plugin metadata is never read.
            Metadata childJobElementMetadata = null;
            var childJobElementObject = childJobElementHolderObject["JobElement"];
            // In non-fresh mode the context must hold a tuple for the cast below to succeed. This
            // read then gives null, so nothing is recorded for that child.
            var missingJobElmDevsAndPortmappingsMap = (serializer.Context.Context 
                as IDictionary<object, IList<object>>);
            if (childJobElementObject["$ref"] == null)
            {
                childJobElementMetadata = childJobElementObject["PluginMetadata"].ToObject<Metadata>(serializer);
                // Type.GetType needs an assembly-qualified name. Appending this assembly's simple
                // name forms "SourceType, AssemblyName"; for example, a SourceType "X.Y" becomes
                // "X.Y, " followed by that name.
                var owningAssemblyName = typeof(BaseJobElement).Assembly.GetName().Name;
                // The type is resolved only within the job element assembly, so types from other
                // assemblies give null and use the BaseJobElement fallback.
                var childJobElementType = Type.GetType(childJobElementMetadata.SourceType + ", " + owningAssemblyName);
                // The context is kept so it can be restored after the child is read.
                var streamingContext = serializer.Context;
                if (!isFreshJobElement)
                {
                    // For existing children the context is temporarily swapped so nested
                    // converters see this child's holder. This assumes the current context is a
                    // (holder, bitmap map) tuple; other content makes the cast throw.
                    serializer.Context = new StreamingContext(
                        StreamingContextStates.All,
                        (
                            childJobElementHolder,
                            (((JobElementHolder, IDictionary<BaseMarkableBitmapGraphic, SKBitmap>))streamingContext.Context).Item2
                        )
                    );
                    // Existing children keep their holder. The branches below then skip
                    // SetJobElement, so the holder's current element stays in place.
                    result = childJobElementHolder;
                }
                // The first matching base type picks the branch, and a null type fails every
                // IsAssignableFrom test, so it reaches the last branch.
                if (typeof(BaseFlowJobElement).IsAssignableFrom(childJobElementType))
                {
                    // Nested flows are read through FreshFlowJobElementJsonConverter, whose
                    // missing children are merged here.
                    var childFlowJobElementholderAndMissingJobElementsAndPortmappingsTuple = 
                        serializer.Deserialize<ValueTuple<JobElementHolder, IList<Metadata>, IDictionary<object, IList<object>>>>
                        (
                            childJobElementHolderObject.CreateReader()
                        );
                    // In both modes, result is replaced by the holder read for the nested flow.
                    // That holder is built from the whole holder token, which carries the element
                    // token copied in by Populate.
                    result = childFlowJobElementholderAndMissingJobElementsAndPortmappingsTuple.Item1;
                    childJobElement = result?.JobElement;

                    // Missing children of the nested flow are appended to the caller's list, so
                    // the top-level Populate returns all of them.
                    foreach (var missingJobElementMetadata in childFlowJobElementholderAndMissingJobElementsAndPortmappingsTuple.Item2)
                    {
                        missingJobElements.Add(missingJobElementMetadata);
                    }
                }
                else if (typeof(BaseMarkableVectorGraphic).IsAssignableFrom(childJobElementType))
                {
                    // In non-fresh mode the element read here is not put into the holder, but the
                    // device bindings below are still applied to it.
                    childJobElement = serializer.Deserialize<BaseMarkableVectorGraphic>(
                        childJobElementObject.CreateReader());
                    if (isFreshJobElement)
                    {
                        result.SetJobElement(childJobElement);
                    }
                }
                else if (typeof(BaseMarkableBitmapGraphic).IsAssignableFrom(childJobElementType))
                {
                    childJobElement = serializer.Deserialize<BaseMarkableBitmapGraphic>(
                        childJobElementObject.CreateReader());
                    if (isFreshJobElement)
                    {
                        result.SetJobElement(childJobElement);
                    }
                }
                else if (typeof(BaseImageProcessingAutomation).IsAssignableFrom(childJobElementType))
                {
                    childJobElement = serializer.Deserialize<BaseImageProcessingAutomation>(
                        childJobElementObject.CreateReader());
                    if (isFreshJobElement)
                    {
                        result.SetJobElement(childJobElement);
                    }
                }
                else
                {
                    // This branch handles types outside the four named bases as well as unresolved
                    // type names.
                    childJobElement = serializer.Deserialize<BaseJobElement>(childJobElementObject.CreateReader());
                    if (isFreshJobElement)
                    {
                        result.SetJobElement(childJobElement);
                    }
                }
                // Puts back the original context so later siblings and the parent do not see this
                // child's holder.
                if (!isFreshJobElement)
                {
                    serializer.Context = streamingContext;
                }
            }
            else
            {
                // Untyped Deserialize returns the object that the serializer's reference handling
                // holds for the "$ref" id. The hard cast throws if that object is not a
                // BaseJobElement.
                childJobElement = (BaseJobElement)serializer.Deserialize(childJobElementObject.CreateReader());
                if (isFreshJobElement)
                {
                    result.SetJobElement(childJobElement);
                }
            }
            // The metadata is null for "$ref" children, so a null may be added to the list.
            if (childJobElement == null)
            {
                // For fresh children the returned holder has no element, so Populate skips it and
                // does not append it.
                missingJobElements.Add(childJobElementMetadata);
                return result;
            }

            // The holder-level condition controller is resolved by IO controller type; the
            // element-level one below by label only.
            var childJobElementCondtionIOController = childJobElementHolderObject["Condition"]?["Controller"]?.ToObject<Metadata>(serializer);
            // A missing "Condition" or "Controller" token gives null through the null-conditional
            // reads and skips this lookup.
            if (childJobElementCondtionIOController != null)
            {
                var ioController = _deviceManager.GetDevice(
                    typeof(BaseIOController), 
                    childJobElementCondtionIOController.ShortLabel
                ) as BaseIOController;
                if (ioController != null)
                {
                    // The controller is set on the returned holder's condition; in fresh mode that
                    // holder is the one Populate appends.
                    result.Condition.Controller = ioController;
                }
                else if (missingJobElmDevsAndPortmappingsMap != null)
                {
                    // The entry is keyed by the child element rather than the holder, and
                    // GetMissingIOControllerName looks it up by that same key.
                    AddMissingDeviceController(
                        missingJobElmDevsAndPortmappingsMap,
                        childJobElement,
                        new List<object>(1) {
                             new Tuple<Type, string>(
                                typeof(BaseIOController), 
                                childJobElementCondtionIOController.ShortLabel
                            )
                        }
                    );
                }
            }

            // This value is read from the element token's "Condition.Controller". The label-only
            // lookup keeps the device only if it is a BaseIOController, and a miss records
            // nothing.
            var portDefinition = childJobElementObject["Condition"]?["Controller"]?.ToObject<Metadata>(serializer);
            if (portDefinition != null)
            {
                var ioController = _deviceManager.GetDevice(
                    portDefinition.ShortLabel
                ) as BaseIOController;
                if (ioController != null)
                {
                    childJobElement.Condition.Controller = ioController;
                }
            }

            if (childJobElement is BaseMarkableJobElement markableJobElement)
            {
                // Both lists are cleared so only controllers found now remain; the available list
                // is not refilled here.
                markableJobElement.AllowedScanControllers.Clear();
                markableJobElement.AvailableScanControllers.Clear();

                // A missing array is treated as empty, which leaves both lists empty.
                var allowedScanControllersArray = childJobElementObject["AllowedScanControllers"]?.Children().ToList();
                if (allowedScanControllersArray == null)
                {
                    allowedScanControllersArray = new List<JToken>();
                }
                var allowedScanControllerObjects = allowedScanControllersArray;
                var missingScanControllersOfJobElement = new List<object>();
                foreach (var allowedScanControllerObject in allowedScanControllerObjects)
                {
                    // An entry that converts to null metadata is skipped, and nothing is recorded
                    // for it.
                    var thisAllowedScanControllerMetadata = 
                        allowedScanControllerObject.ToObject<Metadata>(serializer);
                    if (thisAllowedScanControllerMetadata == null)
                    {
                        continue;
                    }
                    // The label-only lookup accepts only scan controllers, so a device of another
                    // type under that label counts as missing.
                    var scanController = _deviceManager.GetDevice(
                        thisAllowedScanControllerMetadata.ShortLabel
                    ) as BaseScanController;
                    if (scanController != null)
                    {
                        markableJobElement.AllowedScanControllers.Add(scanController);
                    }
                    else
                    {
                        missingScanControllersOfJobElement.Add(
                            new Tuple<Type, string>(
                                typeof(BaseScanController), 
                                thisAllowedScanControllerMetadata.ShortLabel
                            )
                        );
                    }
                }
                // All missing scan controllers are added in one call. Example: with three saved
                // labels and one not found, two allowed controllers remain and one Tuple<Type,
                // string> entry is recorded for the element.
                if (missingScanControllersOfJobElement.Count > 0 
                    && missingJobElmDevsAndPortmappingsMap != null)
                {
                    AddMissingDeviceController(
                        missingJobElmDevsAndPortmappingsMap,
                        markableJobElement,
                        missingScanControllersOfJobElement
                    );
                }
            }

            // Item1 of the result reports whether the type derives from the open generic
            // BasePortAutomation<>.
            var isPortAutomation = childJobElement.GetType().InheritsFrom(typeof(BasePortAutomation<>)).Item1;
            if (isPortAutomation)
            {
                // Port automations store their IO controller under "Controller", the same key that
                // the laser, scan-controller and serial checks below read.
                var portAutomationControllerObject = childJobElementObject["Controller"];
                if (portAutomationControllerObject != null)
                {
                    var portAutomationControllerMetadata = portAutomationControllerObject.ToObject<Metadata>(serializer);
                    if (portAutomationControllerMetadata != null)
                    {
                        string wantedIOControllerName = portAutomationControllerMetadata.ShortLabel;
                        PortDefinition childJobElementPortDefinition = null;
                        // Only these three types supply a port definition. Any other port
                        // automation gets null and skips the port check at the end.
                        if (childJobElement is BaseWritePortAutomation writePortAutomation)
                        {
                            childJobElementPortDefinition = writePortAutomation.PortDefinition;
                        }
                        else if (childJobElement is BaseWaitForExternalStartAutomation waitForExternalStartAutomation)
                        {
                            childJobElementPortDefinition = waitForExternalStartAutomation.PortDefinition;
                        }
                        else if (childJobElement is BaseWaitPortAutomation waitPortAutomation)
                        {
                            childJobElementPortDefinition = waitPortAutomation.PortDefinition;
                        }

                        // Port definitions are still checked when the controller is missing, so
                        // the report lists the wanted ports under the saved name.
                        bool isIOControllerMissing = true;
                        var ioController = _deviceManager.GetDevice(
                            typeof(BaseIOController),
                            portAutomationControllerMetadata.ShortLabel
                        ) as BaseIOController;
                        if (ioController != null)
                        {
                            isIOControllerMissing = false;
                            // The controller is set on whichever of the three types the element
                            // is; an element of any other type gets no controller here.
                            if (childJobElement is BaseWritePortAutomation writePortAutomation2)
                            {
                                writePortAutomation2.Controller = ioController;
                            }
                            else if (childJobElement is BaseWaitForExternalStartAutomation waitForExternalStartAutomation2)
                            {
                                waitForExternalStartAutomation2.Controller = ioController;
                            }
                            else if (childJobElement is BaseWaitPortAutomation waitPortAutomation2)
                            {
                                waitPortAutomation2.Controller = ioController;
                            }
                        }
                        else if (missingJobElmDevsAndPortmappingsMap != null)
                        {
                            // Nothing is recorded when the context carried no map.
                            AddMissingDeviceController(
                                missingJobElmDevsAndPortmappingsMap,
                                childJobElement,
                                new List<object>(1) {
                                     new Tuple<Type, string>(
                                        typeof(BaseIOController), 
                                        portAutomationControllerMetadata.ShortLabel
                                    )
                                }
                            );
                        }
                        // This runs whether or not the controller was found. A found controller is
                        // checked for a matching port; for a missing one, the port is recorded by
                        // its bare name.
                        if (childJobElementPortDefinition != null && missingJobElmDevsAndPortmappingsMap != null)
                        {
                            CheckOnMissingPortmapping(
                                isIOControllerMissing, 
                                childJobElement, 
                                wantedIOControllerName,
                                childJobElementPortDefinition, 
                                missingJobElmDevsAndPortmappingsMap
                            );
                        }
                    }
                }
            }

            // Each of the checks below is independent, so an element that matches several of them
            // has each device bound.
            if (childJobElement is IScanHeadAutomation scanHeadAutomation)
            {
                var scanHeadAutomationScanHeadObject = childJobElementObject["ScanHead"];
                if (scanHeadAutomationScanHeadObject != null)
                {
                    var scanHeadAutomationScanHeadMetadata = scanHeadAutomationScanHeadObject.ToObject<Metadata>(serializer);
                    if (scanHeadAutomationScanHeadMetadata != null)
                    {
                        // The lookup uses only the label and keeps the device only if it is a
                        // BaseScanHead.
                        var scanHead = _deviceManager.GetDevice(
                                scanHeadAutomationScanHeadMetadata.ShortLabel
                            ) as BaseScanHead;
                        if (scanHead != null)
                        {
                            scanHeadAutomation.ScanHead = scanHead;
                        }
                        else if (missingJobElmDevsAndPortmappingsMap != null)
                        {
                            AddMissingDeviceController(
                                missingJobElmDevsAndPortmappingsMap,
                                childJobElement,
                                new List<object>(1) {
                                    new Tuple<Type, string>(
                                        typeof(BaseScanHead), 
                                        scanHeadAutomationScanHeadMetadata.ShortLabel
                                    )
                                }
                            );
                        }
                    }
                }
            }

            if (childJobElement is ILaserAutomation laserAutomation)
            {
                var laserAutomationLaserControllerObject = childJobElementObject["Controller"];
                if (laserAutomationLaserControllerObject != null)
                {
                    var laserAutomationLaserControllerMetadata = laserAutomationLaserControllerObject.ToObject<Metadata>(
                        serializer
                    );
                    if (laserAutomationLaserControllerMetadata != null)
                    {
                        // The lookup uses the bare saved label, with no type filter, and keeps the
                        // device only if it is a BaseLaserController.
                        var laserController = _deviceManager.GetDevice(
                                laserAutomationLaserControllerMetadata.ShortLabel
                            ) as BaseLaserController;
                        if (laserController != null)
                        {
                            laserAutomation.Controller = laserController;
                        }
                        else if (missingJobElmDevsAndPortmappingsMap != null)
                        {
                            // Only the recorded name carries the CommonStrings.LaserControllerID
                            // prefix, which sets laser entries apart from the names in other
                            // entries.
                            AddMissingDeviceController(
                                missingJobElmDevsAndPortmappingsMap,
                                childJobElement,
                                new List<object>(1) {
                                    new Tuple<Type, string>(
                                        typeof(BaseLaserController), 
                                        CommonStrings.LaserControllerID 
                                            + laserAutomationLaserControllerMetadata.ShortLabel
                                    )
                                }
                            );
                        }
                    }
                }
            }

            if (childJobElement is IScanControllerAutomation scanControllerAutomation)
            {
                var scanControllerAutomationScanControllerObject = childJobElementObject["Controller"];
                if (scanControllerAutomationScanControllerObject != null)
                {
                    var scanControllerAutomationScanControllerMetadata = scanControllerAutomationScanControllerObject.ToObject<Metadata>(
                        serializer
                    );
                    if (scanControllerAutomationScanControllerMetadata != null)
                    {
                        // The lookup uses only the label, and a device of another type under that
                        // label counts as missing.
                        var scanController = _deviceManager.GetDevice(
                                scanControllerAutomationScanControllerMetadata.ShortLabel
                            ) as BaseScanController;
                        if (scanController != null)
                        {
                            scanControllerAutomation.Controller = scanController;
                        }
                        else if (missingJobElmDevsAndPortmappingsMap != null)
                        {
                            AddMissingDeviceController(
                                missingJobElmDevsAndPortmappingsMap,
                                childJobElement,
                                new List<object>(1) {
                                    new Tuple<Type, string>(
                                        typeof(BaseScanController), 
                                        scanControllerAutomationScanControllerMetadata.ShortLabel
                                    )
                                }
                            );
                        }
                    }
                }
            }

            if (childJobElement is BaseWriteSerialPortAutomation writeSerialPortAutomation)
            {
                var writeSerialPortAutomationSerialCntrlObject = childJobElementObject["Controller"];
                if (writeSerialPortAutomationSerialCntrlObject != null)
                {
                    var writeSerialPortAutomationSerialCntrlMetadata = writeSerialPortAutomationSerialCntrlObject.ToObject<Metadata>(
                        serializer
                    );
                    if (writeSerialPortAutomationSerialCntrlMetadata != null)
                    {
                        // Unlike the laser and scan-controller checks, this lookup also narrows by
                        // the serial controller type.
                        var serialController = _deviceManager.GetDevice(
                                typeof(BaseSerialController),
                                writeSerialPortAutomationSerialCntrlMetadata.ShortLabel
                            ) as BaseSerialController;
                        if (serialController != null)
                        {
                            writeSerialPortAutomation.Controller = serialController;
                        }
                        else if (missingJobElmDevsAndPortmappingsMap != null)
                        {
                            // The key is the same object as childJobElement, so these entries join
                            // that element's other entries.
                            AddMissingDeviceController(
                                missingJobElmDevsAndPortmappingsMap,
                                writeSerialPortAutomation,
                                new List<object>(1) {
                                    new Tuple<Type, string>(
                                        typeof(BaseSerialController), 
                                        writeSerialPortAutomationSerialCntrlMetadata.ShortLabel
                                    )
                                }
                            );
                        }

                    }
                }
            }

            if (childJobElement is BaseImageProcessingAutomation imageProcessingAutomation)
            {
                // Cameras and lights are remapped through their owning keys, and missing ones are
                // recorded against those keys.
                var cameras = imageProcessingAutomation.GetCameras();
                // Each pair maps a camera owner to its saved camera name, and that name is the
                // label used for the lookup.
                foreach (var camera in cameras)
                {
                    var cameraDevice = _deviceManager.GetDevice(
                        typeof(BaseCamera),
                        camera.Value
                    ) as BaseCamera;
                    if (cameraDevice != null)
                    {
                        // The owner is switched to the found device's serial number, not to the
                        // saved name.
                        camera.Key.ChangeCamera(cameraDevice.SerialNumber);
                    }
                    else if (missingJobElmDevsAndPortmappingsMap != null)
                    {
                        // Entries are keyed by the camera owner, so the map can hold keys that are
                        // not job elements.
                        AddMissingDeviceController(
                            missingJobElmDevsAndPortmappingsMap,
                            camera.Key,
                            new List<object>(1) {
                                new Tuple<Type, string>(
                                    typeof(BaseCamera), 
                                    camera.Value
                                )
                            }
                        );
                    }
                }
                var illuminationControllers = imageProcessingAutomation.GetIlluminationControllers();
                foreach (var illuminationController in illuminationControllers)
                {
                    var iController = _deviceManager.GetDevice(
                        typeof(BaseIlluminationController),
                        illuminationController.Value
                    ) as BaseIlluminationController;
                    if (iController != null)
                    {
                        // The light owner is switched to the found controller's ControllerID, in
                        // the same way cameras use their serial number.
                        illuminationController.Key.ChangeIlluminationController(iController.ControllerID);
                    }
                    else if (missingJobElmDevsAndPortmappingsMap != null)
                    {
                        AddMissingDeviceController(
                            missingJobElmDevsAndPortmappingsMap,
                            illuminationController.Key,
                            new List<object>(1) {
                                new Tuple<Type, string>(
                                    typeof(BaseIlluminationController), 
                                    illuminationController.Value
                                ) 
                            }
                        );
                    }
                }
            }

            // Fresh children get the new holder carrying the element. Existing children get the
            // holder that was passed in, a nested flow's holder, or, for "$ref", an empty new
            // holder.
            return result;
        }

        /// <summary>
        /// The first list passed for an element is stored as is and later lists are appended to it,
        /// so callers must not reuse it.
        /// </summary>
        internal static void AddMissingDeviceController(
            IDictionary<object, IList<object>> missingDeviceControllers,
            object je,
            List<object> missingElementsOfJobElement
        )
        {
            // Keys are matched by the dictionary's equality for the object, so entries for the
            // same element or owner accumulate in one list.
            if (missingDeviceControllers.ContainsKey(je))
            {
                missingDeviceControllers[je].AddRange(missingElementsOfJobElement);
            }
            else
            {
                // The passed list becomes the stored value. Every caller in this class passes a
                // newly built list.
                missingDeviceControllers[je] = missingElementsOfJobElement;
            }
        }
    }
}
