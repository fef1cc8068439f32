/*
 * Creates job elements from plugin types or stored metadata, deep-copies job element trees, copies
 * vector graphic commands, paths and layers, lists plugin types per category, and splits a vector
 * graphic into one element per path or per path group. All dependencies are resolved once in the
 * constructor through InstanceResolver. Every creation by type ends in Create<T>: Create(Type)
 * calls it by reflection, and Create(Metadata) resolves a type and then calls Create(Type).
 * Cloning builds an empty target tree first, then serializes the source, wrapped in a temporary
 * master flow element, to JSON and deserializes it with a context that carries that target tree
 * and a map from new bitmap graphics to source bitmaps. The copy helpers use a throwaway
 * GenericVectorGraphicJobElement as owner of the copies, and SplitAllPaths builds its per-path
 * copies with ClonePaths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using GlmSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Common.TextGenerator;
using OBNELIN.Marker.Device.Serialization;
using OBNELIN.Marker.DependencyFactory;
using OBNELIN.Marker.JobElement.ImageProcessing;
using OBNELIN.Marker.JobElement.Plugin;
using OBNELIN.Marker.JobElement.Serialization;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using OBNELIN.Marker.VectorGraphicElement.Solid;
using OBNELIN.Shared;
using SkiaSharp;
using Path = OBNELIN.Marker.VectorGraphicElement.VectorGraphicPath;

namespace OBNELIN.Marker.JobElement {
  /// <summary>
  /// Fields are set only in InjectDependencies and are only read afterwards, so one instance can
  /// serve repeated Create, Clone and split calls.
  /// </summary>
  internal class JobElementManager : IJobElementManager {
    private Func<Type, BasePlugin> _pluginFactory;
    /// <summary>
    /// Keyed first by category type, then by the plugin name string found in Metadata.Type; the
    /// inner values are the concrete plugin types.
    /// </summary>
    private IDictionary<Type, IDictionary<string, Type>> _pluginStringTypeMap;
    /// <summary>
    /// Concatenation of the general converters, the instantiated job element converters and the
    /// device controller converter, shared by every serializer built in this class.
    /// </summary>
    private JsonConverter[] _jsonConverters;
    private Func<IReferenceResolver> _jsonReferenceResolverFactory;
    private JobElementJsonContractResolver _jsonContractResolver;
    private JobElementIgnoreFacetJsonContractResolver _ignoreFacetJsonContractResolver;
    /// <summary>
    /// Used by SplitAllPaths to create holders, while DoClone and the clone generators create
    /// theirs with new JobElementHolder().
    /// </summary>
    private Func<JobElementHolder> _jobeElementHolderFactory;

    public JobElementManager() {
      InjectDependencies();
    }

    private void InjectDependencies() {
      _pluginFactory = InstanceResolver.Create<Func<Type, BasePlugin>>();
      _pluginStringTypeMap = InstanceResolver.Create<IDictionary<Type, IDictionary<string, Type>>>();

      JsonConverter[] jsonConverters = InstanceResolver.Create<JsonConverter[]>();
      BaseInstantiatedJobElementJsonConverter[] xJsonConverters = InstanceResolver.Create<BaseInstantiatedJobElementJsonConverter[]>();
      DeviceControllerJsonConverter deviceControllerJsonConverter = InstanceResolver.Create<DeviceControllerJsonConverter>();
      // Newtonsoft uses the first converter whose CanConvert matches, so this order sets priority:
      // general converters, then job element converters, then the device converter. With 3 general
      // and 2 job element converters the array has 6 slots and the device converter sits at index
      // 5.
      _jsonConverters = new JsonConverter[jsonConverters.Length + xJsonConverters.Length + 1];
      jsonConverters.CopyTo(_jsonConverters, 0);
      xJsonConverters.CopyTo(_jsonConverters, jsonConverters.Length);
      _jsonConverters[jsonConverters.Length + xJsonConverters.Length] = deviceControllerJsonConverter;


      _jsonReferenceResolverFactory = InstanceResolver.Create<Func<IReferenceResolver>>();
      _jsonContractResolver = InstanceResolver.Create<JobElementJsonContractResolver>();
      _ignoreFacetJsonContractResolver = InstanceResolver.Create<JobElementIgnoreFacetJsonContractResolver>();

      _jobeElementHolderFactory = InstanceResolver.Create<Func<JobElementHolder>>();
    }

    public BaseJobElement Create(Type pluginType) {
      // Locates the generic Create<T> through the interface so the runtime Type can be supplied as
      // the type argument. The result is only as valid as Create<T>'s assignability check, which
      // runs inside the invoked call.
      var boundCreateMethod = typeof(IJobElementManager).GetMethods().First(m => m.Name == nameof(Create) && m.IsGenericMethod);
      if (boundCreateMethod == null) throw new ApplicationException("This should not happen. There is no 'Create' method in 'IJobElementManager'");

      var boundCreateMethodWithGeneric = boundCreateMethod.MakeGenericMethod(pluginType);
      // Invoking on this runs this class's Create<T>, so the BaseJobElement check and the
      // description reset apply here too; the cast relies on that check.
      BaseJobElement jobElement =  (BaseJobElement) boundCreateMethodWithGeneric.Invoke(this, null);
      return jobElement;
    }

    public T Create<T>() {
      var type = typeof(T);
      // Rejects any type not derived from BaseJobElement before the plugin factory is asked, so
      // the casts below cannot fail for that reason.
      if (!typeof(BaseJobElement).IsAssignableFrom(type)) throw new ApplicationException($"Plugin of type '{type}' is not a job element. Please use a plugin that is derived from {nameof(BaseJobElement)}");

      T jobElementSetup = (T)(object)_pluginFactory(type) ;
      ((BaseJobElement)(object)jobElementSetup).PluginMetadata.Description = string.Empty;
      return jobElementSetup;
    }

    public BaseJobElement Create(Metadata metadata) {
      string jobelementAssemblyName = typeof(BaseJobElement).Assembly.GetName().Name;
      // SourceType is resolved only inside the assembly that defines BaseJobElement, because the
      // assembly name is appended to the type name; a category from another assembly yields null
      // and the exception below.
      var jobElementCategoryType = Type.GetType($"{metadata.SourceType}, {jobelementAssemblyName}");
      var jobElementType = metadata.Type;

      if (jobElementCategoryType == null) throw new KeyNotFoundException($"There is no job element category called '{metadata.SourceType}'. " + "Make sure you have the correct assembly file in the plugin directory.");

      // The category must be a key of the plugin map; only the plugin name lookup below is guarded
      // with TryGetValue.
      var categoryTypeStringTypeMap = _pluginStringTypeMap[jobElementCategoryType];

      if (!categoryTypeStringTypeMap.TryGetValue(jobElementType, out var pluginType)) throw new KeyNotFoundException($"There is no plugin with the name '{jobElementType}'. " + "Make sure you have the correct assembly file in the plugin directory.");

      BaseJobElement jobElement = Create(pluginType);
      return jobElement;
    }

    public JobElementHolder CopyJobElementHolder(JobElementHolder sourceJobElementHolder, JobElementHolder targetJobElementHolder) {
      // Source and target must have the same runtime job element type, because the target's
      // element is filled from the source's serialized data.
      if (sourceJobElementHolder.JobElement.GetType() != targetJobElementHolder.JobElement.GetType()) throw new ApplicationException("Cannot copy to a different type of job element.");

      var bitmapMap = new Dictionary<BaseMarkableBitmapGraphic, SKBitmap>();
      if (sourceJobElementHolder.JobElement is BaseMarkableBitmapGraphic sourceBitmapGraphicJobElement) {
        // The target element is mapped to the source's bitmap so the deserialization context can
        // give the bitmap to the existing target element.
        bitmapMap.Add((BaseMarkableBitmapGraphic) targetJobElementHolder.JobElement, sourceBitmapGraphicJobElement.BitmapHolder.Bitmap);
      } else if (targetJobElementHolder.JobElement is BaseImageProcessingAutomation targetImageProcessingAutomation) {
        var sourceImageProcessingAutomation = (BaseImageProcessingAutomation) sourceJobElementHolder.JobElement;

        var imageProcessingElementsToAdd = sourceImageProcessingAutomation.UsedImageProcessingElements.ToList();
        foreach (var imageProcessingElement in imageProcessingElementsToAdd) {
          // Sub-elements are added to the target from each source element's metadata before the
          // JSON round trip, so the deserialized data has matching elements to fill.
          var createdImageProcessingElement = targetImageProcessingAutomation.CreateAndAdd(imageProcessingElement.PluginMetadata);
          if (createdImageProcessingElement is BaseImageProcessingResultHandler targetImageProcessingResultHandler) {
            var sourceImageProcessingResultHandler = (BaseImageProcessingResultHandler) imageProcessingElement;
            // Result handlers get new success write port automations of the same runtime types as
            // the source's; a null automation on the source throws here.
            targetImageProcessingResultHandler.SuccessWritePortAutomation = (BaseWritePortAutomation) Create(sourceImageProcessingResultHandler.SuccessWritePortAutomation.GetType());
            targetImageProcessingResultHandler.SuccessWriteSerialPortAutomation = (BaseWriteSerialPortAutomation) Create(sourceImageProcessingResultHandler.SuccessWriteSerialPortAutomation.GetType());
          }
        }
      }

      // Unlike Clone, the generator does not build a new tree: it hangs the existing target holder
      // under a new master flow element, so deserialization writes into the target itself.
      var jobElementCloneHolders = DoClone(new List<JobElementHolder>() { sourceJobElementHolder }, bitmapMap, (jobMasterFlowJobElement, bitmapMap) => {
        var generatedHolder = new JobElementHolder();
        var generatedJobMasterFlowJobElement = (JobMasterFlowJobElement) Create(jobMasterFlowJobElement.GetType());
        generatedHolder.SetJobElement(generatedJobMasterFlowJobElement);
        generatedJobMasterFlowJobElement.AppendJobElementHolders(new List<JobElementHolder>() { targetJobElementHolder });
        return generatedHolder;
      });

      // The first child of the generated master flow is the target holder appended above, so the
      // caller gets its own target back, now filled.
      JobElementHolder clonedHolder = jobElementCloneHolders.First();
      return clonedHolder;
    }


    public IList<JobElementHolder> Clone(IList<JobElementHolder> jobElementHolders) {
      var bitmapMap = new Dictionary<BaseMarkableBitmapGraphic, SKBitmap>();
      // The generator rebuilds the whole structure with fresh elements and records bitmap graphics
      // in bitmapMap; the JSON round trip in DoClone then fills in their data.
      IList<JobElementHolder> clonedJobElementHolders = DoClone(jobElementHolders, bitmapMap, (flowJobElement, bitmapMap) => {
        var jobElementHolder = new JobElementHolder();
        var jobMasterFlowJobElement = (JobMasterFlowJobElement) CreateJobElementsRecursively(flowJobElement, bitmapMap);
        jobElementHolder.SetJobElement(jobMasterFlowJobElement);
        return jobElementHolder;
      });
      return clonedJobElementHolders;
    }

    /// <summary>
    /// The generator must return a holder whose children are the empty clones to fill; the children
    /// of that holder are what this method returns.
    /// </summary>
    private IList<JobElementHolder> DoClone(IList<JobElementHolder> jobElementHolders, IDictionary<BaseMarkableBitmapGraphic, SKBitmap> bitmapMap, Func<JobMasterFlowJobElement, IDictionary<BaseMarkableBitmapGraphic, SKBitmap>, JobElementHolder> generator) {
      var jobMasterFlowHolder = new JobElementHolder();
      var jobMasterFlowJobElement = new JobMasterFlowJobElement();
      jobMasterFlowHolder.SetJobElement(jobMasterFlowJobElement);

      // Appending to the temporary master flow may change each holder's Parent, so the original
      // parents are saved first and restored after serialization. Duplicate holders in the input
      // throw here.
      var parentDictionary = jobElementHolders.ToDictionary(x => x, x => x.Parent);
      jobMasterFlowJobElement.AppendJobElementHolders(jobElementHolders);

      // The generator runs before serialization and sees the temporary master flow, so it can
      // mirror the source structure.
      var clonedJobElementHolder = generator(jobMasterFlowJobElement, bitmapMap);

      // No reference ids are written when serializing, while deserialization below uses
      // PreserveReferencesHandling.Objects with the injected reference resolver.
      var serializedJson = JsonConvert.SerializeObject(jobMasterFlowHolder, Formatting.Indented, new JsonSerializerSettings() {
        PreserveReferencesHandling = PreserveReferencesHandling.None,
        ContractResolver = _ignoreFacetJsonContractResolver,
        Converters = _jsonConverters
      });

      // Restores each source holder's saved parent once the source has been serialized.
      foreach (var jobElementHolder in jobElementHolders) jobElementHolder.HardSetParent(parentDictionary[jobElementHolder]);

      var jsonSerializer = JsonSerializer.Create(new JsonSerializerSettings() {
        PreserveReferencesHandling = PreserveReferencesHandling.Objects,
        ContractResolver = _ignoreFacetJsonContractResolver,
        Converters = _jsonConverters,
        ReferenceResolverProvider = _jsonReferenceResolverFactory,
        Context = new StreamingContext(StreamingContextStates.All, (clonedJobElementHolder, bitmapMap))
      });

      using (StringReader sr = new StringReader(serializedJson))
      using (JsonReader jsonReader = new JsonTextReader(sr)) {
        // The returned tuple is discarded; the result is read from clonedJobElementHolder, the
        // holder passed in the context.
        jsonSerializer.Deserialize<(JobElementHolder, IList<Metadata>, IDictionary<object, IList<object>>)>(jsonReader);
      }

      IList<JobElementHolder> clonedChildren = clonedJobElementHolder.Children.ToList();
      return clonedChildren;
    }

    private BaseJobElement CreateJobElementsRecursively(BaseJobElement jobElement, IDictionary<BaseMarkableBitmapGraphic, SKBitmap> bitmapMap) {
      // A new instance of the same runtime type is created for each source element, so the type
      // checks below on source and created element agree.
      BaseJobElement createdJobElement = Create(jobElement.GetType());

      if (jobElement is BaseFlowJobElement jobElementGectory) {
        // Flow elements are rebuilt depth first: each child is created and added in source order.
        foreach (BaseJobElement jobElementChild in jobElementGectory.Children) {
          ((BaseFlowJobElement) createdJobElement).AddJobElement(CreateJobElementsRecursively(jobElementChild, bitmapMap));
        }
      } else if (createdJobElement is BaseMarkableBitmapGraphic createdBitmapGraphic) {
        // Records the new bitmap graphic with the source bitmap so the deserialization context can
        // attach it.
        bitmapMap.Add(createdBitmapGraphic, ((BaseMarkableBitmapGraphic) jobElement).BitmapHolder.Bitmap);
      } else if (createdJobElement is BaseImageProcessingAutomation createdImageProcessingAutomation) {
        var imageProcessingAutomation = (BaseImageProcessingAutomation) jobElement;
        foreach (BaseImageProcessingElement imageProcessingElement in imageProcessingAutomation.UsedImageProcessingElements) {
          // Mirrors the image processing setup of CopyJobElementHolder, so the JSON round trip
          // finds the same sub-elements on the clone as on the source.
          var addedIpAutomation = createdImageProcessingAutomation.CreateAndAdd(imageProcessingElement.PluginMetadata);
          if (addedIpAutomation is BaseImageProcessingResultHandler targetImageProcessingResultHandler) {
            var imageProcessingResultHandler = (BaseImageProcessingResultHandler) imageProcessingElement;
            targetImageProcessingResultHandler.SuccessWritePortAutomation = (BaseWritePortAutomation) Create(imageProcessingResultHandler.SuccessWritePortAutomation.GetType());
            targetImageProcessingResultHandler.SuccessWriteSerialPortAutomation = (BaseWriteSerialPortAutomation) Create(imageProcessingResultHandler.SuccessWriteSerialPortAutomation.GetType());
          }
        }
      } else if (jobElement is BaseMarkableSolid jobElementSolid && createdJobElement is BaseMarkableSolid createdSolid) {
        // Facets are added directly to the new solid, not carried through the JSON round trip.
        createdSolid.Facets.AddRange(jobElementSolid.Facets);
      }

      return createdJobElement;
    }

    /// <summary>
    /// Returns the single clone; the list form always returns one entry per input here.
    /// </summary>
    public JobElementHolder Clone(JobElementHolder jobElementHolder)
      => Clone(new List<JobElementHolder>() { jobElementHolder }).First();

    public IReadOnlyList<BaseMetafileCommand> CloneMetafileCommands(IEnumerable<BaseMetafileCommand> metafileCommands) {
      // The throwaway element only owns the new path; the returned command list belongs to that
      // path.
      var jobElement = Create<GenericVectorGraphicJobElement>();
      // The path is placed at the origin, so the copied commands keep their own coordinates.
      var vectorGraphicPath = jobElement.VectorGraphicEngine.AddLayer().AddPath(dvec3.Zero);
      vectorGraphicPath.CopyAndAppendMetafileCommands(metafileCommands);
      return vectorGraphicPath.Commands;
    }

    public IReadOnlyList<Path> ClonePaths(IEnumerable<Path> paths) {
      var jobElement = Create<GenericVectorGraphicJobElement>();
      var vectorGraphicLayer = jobElement.VectorGraphicEngine.AddLayer();
      foreach (var path in paths) {
        // Each source path gets a new origin path on one shared layer, so the result has one entry
        // per input path, in input order.
        vectorGraphicLayer.AddPath(dvec3.Zero).CopyFrom(path);
      }

      return vectorGraphicLayer.Paths;
    }

    public IReadOnlyList<VectorGraphicLayer> CloneLayers(IEnumerable<VectorGraphicLayer> layers) {
      var jobElement = Create<GenericVectorGraphicJobElement>();
      foreach (var layer in layers) {
        if (layer is VectorGraphicTextLayer textLayer) {
          // Text layers are copied with CopyFrom, and then their text generator is replaced by a
          // deep copy so the clone does not share the source's generator.
          var vectorGraphicTextLayer = (VectorGraphicTextLayer)jobElement.VectorGraphicEngine.AddTextLayer().CopyFrom(layer);
          var jsonSerializerSettings = new JsonSerializerSettings() {
            PreserveReferencesHandling = PreserveReferencesHandling.None,
            ContractResolver = _jsonContractResolver,
            Converters = _jsonConverters
          };
          // The generator is round-tripped through JSON with the shared converters, giving a new
          // BaseTextGenerator instance.
          var serializeObject = JsonConvert.SerializeObject(textLayer.Source, Formatting.Indented, jsonSerializerSettings);
          var clonedGenerator = JsonConvert.DeserializeObject<BaseTextGenerator>(serializeObject, jsonSerializerSettings);
          vectorGraphicTextLayer.Source = clonedGenerator;
        }
        else {
          jobElement.VectorGraphicEngine.AddLayer().CopyFrom(layer);
        }
      }

      return jobElement.VectorGraphicEngine.Layers;
    }

    public IDictionary<Type, IList<Type>> GetJobElementTypeMap() {
      IDictionary<Type, IList<Type>> jobElementTypeMap = new Dictionary<Type, IList<Type>>();
      foreach (var categoryType in _pluginStringTypeMap.Keys) {
        // Only categories derived from BaseMarkableJobElement appear in the map; others are
        // skipped rather than making DoGetJobElementTypes throw.
        if(!typeof(BaseMarkableJobElement).IsAssignableFrom(categoryType)) continue;
        jobElementTypeMap[categoryType] = DoGetJobElementTypes(categoryType);
      }

      return jobElementTypeMap;
    }

    public IList<Type> GetJobElementType(Type categoryType) {
      // An unregistered category gives an empty list, but a registered category that is not
      // markable still throws in DoGetJobElementTypes.
      List<Type> jobElementTypes = _pluginStringTypeMap.ContainsKey(categoryType) ? DoGetJobElementTypes(categoryType) : new List<Type>();
      return jobElementTypes;
    }

    private List<Type> DoGetJobElementTypes(Type categoryType) {
      if (!typeof(BaseMarkableJobElement).IsAssignableFrom(categoryType)) throw new ApplicationException($"Category {categoryType} is not a category for a markable job element.");
      // Returns a new list of the plugin types registered for the category; editing it does not
      // change the map.
      return _pluginStringTypeMap[categoryType].Values.ToList();
    }

    public IList<JobElementHolder> SplitAllPaths(JobElementHolder jobElementHolder, IDictionary<string, ISet<Guid>> groupedPathsMap) {
      #region Local methods

      // Always creates a GenericVectorGraphicJobElement; vgType is used only in the error message.
      JobElementHolder CreateGenericJobElementHolder(Type vgType, BaseMarkableVectorGraphic vectorGraphic) {
        var newVectorGraphicTypeJobElement = Create(typeof(GenericVectorGraphicJobElement)) as BaseMarkableVectorGraphic;
        if (newVectorGraphicTypeJobElement == null) throw new ApplicationException($"Cannot generate job element of type {vgType}");

        // Fill initially needed defaults.
        newVectorGraphicTypeJobElement.PluginMetadata.ShortLabel = vectorGraphic.PluginMetadata.ShortLabel;
        newVectorGraphicTypeJobElement.PenNumber = vectorGraphic.PenNumber;
        newVectorGraphicTypeJobElement.Executions = vectorGraphic.Executions;
        // Copies label, pen, executions, markable configuration and condition, so each split
        // element keeps the marking settings of the original.
        newVectorGraphicTypeJobElement.MarkableConfiguration.CopyFrom(vectorGraphic.MarkableConfiguration);
        newVectorGraphicTypeJobElement.Condition.CopyFrom(vectorGraphic.Condition);

        var newJobElementHolder = _jobeElementHolderFactory();
        newJobElementHolder.SetJobElement(newVectorGraphicTypeJobElement);
        // The new holder also takes the original holder's configuration, so its placement matches
        // the source.
        newJobElementHolder.CopyConfigurationFrom(jobElementHolder);
        return newJobElementHolder;
      }
      #endregion

      var createdJobElementHolders = new List<JobElementHolder>();
      // A null holder or a non-vector-graphic element yields an empty list, not an exception.
      if (jobElementHolder?.JobElement is not BaseMarkableVectorGraphic vectorGraphic) return createdJobElementHolders;
      var availableTypes = GetJobElementType(typeof(BaseMarkableVectorGraphic));
      // Picks the first registered type derived from BaseMarkablePersistentVectorGraphic, or null
      // when none matches.
      var vgType = availableTypes.Any() ? availableTypes.FirstOrDefault(x => typeof(BaseMarkablePersistentVectorGraphic).IsAssignableFrom(x)) : null;

      IReadOnlyList<VectorGraphicLayer> layers;

      if (vectorGraphic is BaseMarkableSolid s) {
        // Solids are split from all their slices, 0 to SliceCount - 1 (0 to 9 for 10 slices),
        // built with the holder's model matrix times the solid's own.
        s.ActivateSlices(0, s.SliceCount - 1, jobElementHolder.MarkableConfiguration.ModelMatrix * s.MarkableConfiguration.ModelMatrix);
        layers = s.VectorGraphicEngine.Layers;
      } else layers = vectorGraphic.VectorGraphicEngine.Layers;

      var pathIdToGroupNameMap = new Dictionary<Guid, string>();
      foreach (var group in groupedPathsMap) {
        // Each path ID may belong to only one group; a path listed in two groups throws on Add.
        foreach (var pathId in group.Value) pathIdToGroupNameMap.Add(pathId, group.Key);
      }

      var groupNameToJobElementHolderMap = new Dictionary<string, JobElementHolder>();
      var anyGroup = groupedPathsMap.Any();
      // With groups, one holder is made per group up front and labelled, for example "Logo - A"
      // for group "A"; holders left empty are removed at the end.
      if (anyGroup) {
        foreach (var group in groupedPathsMap) {
          var jobElementHolderForGroup = CreateGenericJobElementHolder(vgType, vectorGraphic);
          jobElementHolderForGroup.JobElement.PluginMetadata.ShortLabel += " - " + group.Key;
          groupNameToJobElementHolderMap.Add(group.Key, jobElementHolderForGroup);
          createdJobElementHolders.Add(jobElementHolderForGroup);
        }
      }

      var allLayers = new List<VectorGraphicLayer>();
      allLayers.AddRange(layers);
      var fillLayers = vectorGraphic.VectorGraphicEngine.GetAllFillings(null, 1);
      // Fillings are split as paths of their own layers, after the regular layers.
      allLayers.AddRange(fillLayers);

      foreach (var layer in allLayers) {
        // Rebuilt for each source layer, so every group receives one new layer per source layer it
        // has paths in, keeping the source layer structure.
        var jobElementHolderByGroupMap = groupedPathsMap.ToDictionary(x => x.Key, _ => (VectorGraphicLayer) null);
        VectorGraphicLayer newFillLayer = null;
        foreach (var path in layer.Paths) {
          JobElementHolder jobElementHolderToAdd;
          string groupName = string.Empty;
          if (anyGroup) {
            // When groups exist, each path must be in one of them, or the lookup throws
            // KeyNotFoundException.
            groupName = pathIdToGroupNameMap[path.ID];
            jobElementHolderToAdd = groupNameToJobElementHolderMap[groupName];
          }
          else {
            // Without groups, each path gets its own new holder and, below, its own new layer.
            jobElementHolderToAdd = CreateGenericJobElementHolder(vgType, vectorGraphic);
          }

          // In the grouped case each path overwrites this ID, so a group holder ends with the ID
          // of its last path.
          jobElementHolderToAdd.JobElement.JobElementID = path.ID;

          var newJobElement = (BaseMarkableVectorGraphic)jobElementHolderToAdd.JobElement;
          // Without groups groupName is the empty string, so this branch always runs and each path
          // gets a fresh layer.
          if (!anyGroup || jobElementHolderByGroupMap[groupName] == null) {
            newFillLayer = newJobElement.VectorGraphicEngine.AddLayer();
            newFillLayer.VectorGraphicElementMarkerProfile.CopyFrom(layer.VectorGraphicElementMarkerProfile);
            newFillLayer.ExecutionSequences.Clear();
            // Execution sequences are cleared and then copied one by one, so the new layer keeps
            // only the source layer's sequences.
            foreach (var executionSequence in layer.ExecutionSequences) newFillLayer.ExecutionSequences.Add(new ExecutionSequence().CopyFrom(executionSequence));
            jobElementHolderByGroupMap[groupName] = newFillLayer;
          }
          else if (jobElementHolderByGroupMap[groupName] != null) {
            newFillLayer = jobElementHolderByGroupMap[groupName];
          }

          var newPath = ClonePaths(new[] { path }).First();
          // The copy drops its own fillings, because fillings arrive separately as paths of the
          // filling layers in allLayers.
          newPath.FillingManager.ClearAllFillings();
          newFillLayer.AppendPath(newPath);

          // Without groups each holder holds one path and is added here; grouped holders were
          // added when created.
          if (!anyGroup) createdJobElementHolders.Add(jobElementHolderToAdd);
        }
      }

      if (anyGroup) {
        // Iterates over a copy because entries are removed from the list during the loop.
        var createdJobElementHoldersCopy = createdJobElementHolders.ToList();
        foreach (var jobElementHolderToAdd in createdJobElementHoldersCopy) {
          // Drops group holders that received no paths, so only groups with content are returned.
          if (((BaseMarkableVectorGraphic)jobElementHolderToAdd.JobElement).IsEmpty()) createdJobElementHolders.Remove(jobElementHolderToAdd);
        }
      }

      return createdJobElementHolders;
    }
  }
}
