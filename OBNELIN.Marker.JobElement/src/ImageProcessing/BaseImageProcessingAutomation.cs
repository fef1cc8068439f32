/*
 * Abstract base for an automation job element that owns an ordered list of image processing
 * elements, builds them from plugin metadata, and carries error state plus UI and execution flags.
 * The constructor resolves a map from element base type to plugin-name-to-type entries through
 * InstanceResolver. Create reads that map to pick the concrete plugin type for a Metadata and
 * instantiates it with this automation as its constructor argument. CreateAndAdd then appends the
 * result to UsedImageProcessingElements. Elements can ask the host for a view by raising
 * ImageProcessingElementUIRequested through InvokeIPProcElementUIRequested.
 */
using Newtonsoft.Json;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.DependencyFactory;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace OBNELIN.Marker.JobElement.ImageProcessing
{
    public abstract class BaseImageProcessingAutomation : BaseAutomationJobElement<bool>
    {
        /// <summary>
        /// Ok is the first member and so has value 0, which makes it the default of an unset
        /// ErrorCode.
        /// </summary>
        public enum ErrorCodes
        {
            Ok,

            /// <summary>
            /// Used when number of found objects doesn't match reference
            /// </summary>
            WrongNumberOfFoundObjects,
            WrongObjectTypeFound,
            BoundingBoxNotAvailable,
            ReferenceDataNotSet,
            IOControllerPortNotSet,
            RegionOfInterestNotSet,
            NoImageTaken,
            Aborted,
            Timeout,
            NoImageProcessingJobDefined,
            RegionOfInterestTooSmall,
            IlluminationCouldNotBeSet,
            CamerasettingsCouldNotBeSet,
            Undefined
        }

        /// <summary>
        /// Arguments are, in order: the automation, a view object, the element, a confirmation type
        /// and a callback that receives the element.
        /// </summary>
        public event Action<BaseImageProcessingAutomation, object, BaseImageProcessingElement , int, Action<BaseImageProcessingElement>> ImageProcessingElementUIRequested;

        protected void InvokeIPProcElementUIRequested(BaseImageProcessingAutomation imageProcessingAutomation, object ipView, BaseImageProcessingElement ipe, int confirmationType, Action<BaseImageProcessingElement> callback)
        {
            // With no subscribers the null-conditional call does nothing, so raising this is
            // harmless when no UI is attached.
            ImageProcessingElementUIRequested?.Invoke(imageProcessingAutomation, ipView, ipe, confirmationType, callback);
        }

        public abstract void ClearResult();
        public abstract Dictionary<ICameraAndIlluminationHolder, string> GetCameras();
        public abstract Dictionary<ICameraAndIlluminationHolder, string> GetIlluminationControllers();

        public int ExcutionStartPointIndex { get; set; } = 0;

        public bool IsJobExpanded { get; set; } = true;
        public bool IsSettingsExpanded { get; set; } = true;
        public bool IsTestResultExpanded { get; set; } = true;
        /// <summary>
        /// Maps an element base type to a lookup from plugin name to concrete plugin type; Create
        /// reads it with the resolved SourceType and then with metadata.Type.
        /// </summary>
        private readonly IDictionary<Type, IDictionary<string, Type>> _pluginStringTypeMap;

        /// <summary>
        /// Flag is used to hide timeout functionality
        /// </summary>
        public bool IsExecutionWithTimeout { get; set; } = true;

        public ErrorCodes ErrorCode { get; set; }
        public string ErrorMessage { get; set; }

        public bool IsResultZoomEnabled { get; set; }

        public bool IsAutoTestWhenOpened { get; set; }

        /// <summary>
        /// Indicates if the processing automation is currently in progress,
        /// for sample to disable the UI and show an overlay progress bar
        /// </summary>
        [JsonIgnore]
        public bool IsExecutionInProgress { get; set; }


        public StoreImages StoreImages { get; set; }
        public string StoreImagesPath { get; set; }
        public bool IsPickingModeButtonAvailable { get; set; }

        public bool IsCameraFieldSizeToReduce { get; set; }
        public bool IsVerboseNotificationMode { get; set; }

        /// <summary>
        /// Not serialized; it starts as an empty array so it can be enumerated before a subclass
        /// assigns the real list.
        /// </summary>
        [JsonIgnore]
        public IReadOnlyCollection<Metadata> AvailableImageProcessingElements { get; protected set; } = Array.Empty<Metadata>();
        /// <summary>
        /// Serialized with the automation; list order is the order in which elements are held and
        /// indexed.
        /// </summary>
        public List<BaseImageProcessingElement> UsedImageProcessingElements { get; set; } = new List<BaseImageProcessingElement>();

        /// <summary>
        /// List.IndexOf returns -1 when the element is not in the list.
        /// </summary>
        public int GetUsedImageProcessingElementIndex(BaseImageProcessingElement ipe) => UsedImageProcessingElements.IndexOf(ipe);

        protected BaseImageProcessingAutomation()
        {
            Debug.WriteLine("BaseImageProcessingAutomation() invoked");
            _pluginStringTypeMap = InstanceResolver.Create<IDictionary<Type, IDictionary<string, Type>>>();
        }

        /// <summary>
        /// Default does nothing; subclasses override to apply a variation parameter to their
        /// elements.
        /// </summary>
        public virtual void VaryParameter(VariationParameter vp, IImageProcessingView guiView)
        {
            
        }

        /// <summary>
        /// If Create throws, the exception propagates and the list is left unchanged.
        /// </summary>
        public BaseImageProcessingElement CreateAndAdd(Metadata metadata)
        {
            var createdIpe = Create(metadata);

            UsedImageProcessingElements.Add(createdIpe);

            return createdIpe;
        }

        protected BaseImageProcessingElement Create(Metadata metadata)
        {
            // SourceType is qualified with this assembly's name, so it must name a type defined in
            // the same assembly as BaseImageProcessingElement.
            var usingAssemblyName = typeof(BaseImageProcessingElement).Assembly.GetName().Name;

            var imageProcessingElementEntityType = Type.GetType(metadata.SourceType + ", " + usingAssemblyName);

            if (imageProcessingElementEntityType == null)
                throw new KeyNotFoundException($"There is no image processing element called '{metadata.SourceType}'. Make sure you have the correct assembly file in the 'Plugin' directory.");

            // Unlike the name lookup below, this indexer has no TryGetValue guard, so a type
            // without an entry fails here with the dictionary's own exception.
            var stringTypeMap = _pluginStringTypeMap[imageProcessingElementEntityType];

            if (!stringTypeMap.TryGetValue(metadata.Type, out Type pluginType))
                throw new KeyNotFoundException($"There is no plug-in with the name '{metadata.Type}'. Make sure you have the correct assembly file in the 'Plugin' directory.");

            // Activator needs a public constructor on the plugin type that takes the automation,
            // and the cast fails unless the type derives from BaseImageProcessingElement.
            return (BaseImageProcessingElement)Activator.CreateInstance(pluginType, this);
        }
    }
}
