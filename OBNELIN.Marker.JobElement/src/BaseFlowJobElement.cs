/*
 * Abstract container job element that keeps an ordered list of child job elements and hands every
 * geometric transform to a CommonMarkableJobElement sharing its MarkableConfiguration. Inserting a
 * child pushes the bitmap manager, scan controller list and workspace configuration down through
 * nested flows, and gives automation children that lack a device one taken from the chosen scan
 * controller. Insert, remove and clear raise a weak ChildJobElementsChanged event, which nested
 * flows forward to their parent. Execute runs PreExecute, the subclass's ExecuteJobElements and
 * then PostExecute, and DoExecuteJobElements lets subclasses run children through a fresh
 * CommonFlowJobElement.
 */
using GlmSharp;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.DependencyFactory;
using OBNELIN.Marker.JobElement.GUI;
using OBNELIN.Marker.Plugin.GUI;
using OBNELIN.Marker.VectorGraphicElement;
using System;
using System.Linq;
using System.Collections.Generic;

namespace OBNELIN.Marker.JobElement
{
    public abstract class BaseFlowJobElement : BaseJobElement, IMarkableJobElement, ITransformable
    {
        /// <summary>
        /// Resolved in InjectDependencies; this factory is invoked once per DoExecuteJobElements
        /// call, so each execution gets its own CommonFlowJobElement.
        /// </summary>
        private Func<CommonFlowJobElement> _commonFlowJobElementFactory;
        private Func<CommonMarkableJobElement> _commonMarkableJobElementFactory;
        /// <summary>
        /// Built once at construction and given the same MarkableConfiguration instance, so every
        /// transform call below changes this element's configuration.
        /// </summary>
        private CommonMarkableJobElement _commonMarkableJobElement;
        private readonly List<BaseJobElement> _children;
        private IBitmapManager _bitmapManager;
        /// <summary>
        /// Raised both for this element's own list changes and, through OnChildJobElementsChanged,
        /// for changes forwarded from nested flows with their original sender.
        /// </summary>
        private readonly WeakEvent.WeakEventSource<ChildJobElementsChangedEventArgs> _childJobElementsChanged;
        private string _workspaceConfiguration;
        private IDeviceManager _deviceManager;

        public MarkableConfiguration MarkableConfiguration { get; internal set; }

        protected IList<BaseJobElement> InternalChildren => _children;

        /// <summary>
        /// Set by subclasses; ShowUI uses it to hide the port value in the shared settings view.
        /// </summary>
        public bool HasConditionValueOverride { get; protected set; }

        /// <summary>
        /// Assigning a manager copies it to direct bitmap children and to nested flows, whose own
        /// setter repeats the copy one level deeper, so the whole tree is updated.
        /// </summary>
        internal IBitmapManager BitmapManager
        {
            get => _bitmapManager;
            set
            {
                _bitmapManager = value;
                CopyBitmapManagerToChildJobElements();
            }
        }

        /// <summary>
        /// Nested flows receive this same list instance when inserted, not a copy, so the whole
        /// tree shares one controller list.
        /// </summary>
        internal IList<BaseScanController> ScanControllers { get; set; }

        /// <summary>
        /// Only nested flows receive the new value, recursively through this same setter;
        /// DoInsertJobElement later uses the name to look up a workspace and its scan controller.
        /// </summary>
        internal string WorkspaceConfiguration
        {
            get => _workspaceConfiguration;
            set
            {
                _workspaceConfiguration = value;
                foreach (BaseJobElement child in Children)
                {
                    if (child is BaseFlowJobElement baseFlowJobElement) baseFlowJobElement.WorkspaceConfiguration = value;
                }
            }
        }

        /// <summary>
        /// Exposed read-only so that changes go through Add, Insert, Remove and Clear, which raise
        /// ChildJobElementsChanged and keep nested subscriptions in step.
        /// </summary>
        public IEnumerable<BaseJobElement> Children => _children.AsReadOnly();

        [Obsolete("Removed for simplification. No meaningful use case.")]
        public bool IsParallel { get; set; }

        [Obsolete("Removed for simplification. No meaningful use case.")]
        public bool IsNonAtomic { get; set; }

        public bool IsAborted { get; internal set; }

        public bool OutputSingleJobElement { get; set; }

        /// <summary>
        /// False unless a subclass sets it; ShowUI passes it to the shared flow view next to
        /// OutputSingleJobElement.
        /// </summary>
        public bool CanOutputSingleJobElement { get; protected set; }

        public event EventHandler<ChildJobElementProcessingStartingEventArgs> ChildJobElementProcessingStarting;

        internal event EventHandler<ChildJobElementsChangedEventArgs> ChildJobElementsChanged
        {
            add { _childJobElementsChanged.Subscribe(value); }
            remove { _childJobElementsChanged.Unsubscribe(value); }
        }

        /// <summary>
        /// The lists and the event source are created before InjectDependencies, so they exist as
        /// soon as the constructor returns.
        /// </summary>
        protected BaseFlowJobElement()
        {
            _childJobElementsChanged = new WeakEvent.WeakEventSource<ChildJobElementsChangedEventArgs>();
            _children = new List<BaseJobElement>();
            ScanControllers = new List<BaseScanController>();
            CanOutputSingleJobElement = false;
            OutputSingleJobElement = false;

            InjectDependencies();
        }

        private void InjectDependencies()
        {
            _commonFlowJobElementFactory = InstanceResolver.Create<Func<CommonFlowJobElement>>();
            _commonMarkableJobElementFactory = InstanceResolver.Create<Func<CommonMarkableJobElement>>();
            _deviceManager = InstanceResolver.Create<IDeviceManager>();

            MarkableConfiguration = InstanceResolver.Create<MarkableConfiguration>();
            MarkableConfiguration.IsDirty = true; // Ensures ModelMatrix is updated after deserialization from file.

            _commonMarkableJobElement = _commonMarkableJobElementFactory.Invoke();
            _commonMarkableJobElement.MarkableConfiguration = MarkableConfiguration;
        }

        public void Transform(dmat4 transformationMatrix)
        {
            _commonMarkableJobElement.Transform(transformationMatrix);
        }

        public void CenterToOrigin()
        {
            _commonMarkableJobElement.CenterToOrigin();
        }

        public void Scale(double uniformScale)
        {
            _commonMarkableJobElement.Scale(uniformScale);
        }

        public void Scale(dvec3 scale)
        {
            _commonMarkableJobElement.Scale(scale);
        }

        public void Rotate(double angle, dvec3 axis)
        {
            _commonMarkableJobElement.Rotate(angle, axis);
        }

        /// <summary>
        /// Rotates about the Z axis, the overload for planar rotation.
        /// </summary>
        public void Rotate(double angle)
        {
            _commonMarkableJobElement.Rotate(angle, new dvec3(0, 0, 1));
        }

        public void Translate(dvec3 translation)
        {
            _commonMarkableJobElement.Translate(translation);
        }

        /// <summary>
        /// Mirrors about the centre of the children's combined bounding box, taken with an identity
        /// transform. When no child contributes a box, nothing happens.
        /// </summary>
        public void Flip(bvec3 axesFlag, bool isRelative)
        {
            Cuboid boundingBox = GetBoundingBox(dmat4.Identity);
            if (boundingBox is null) return;

            _commonMarkableJobElement.Flip(axesFlag, isRelative, boundingBox.Center);
        }

        public void MoveTo(dvec3 offset)
        {
            _commonMarkableJobElement.MoveTo(offset);
        }

        public bool HasPoint(dvec3 point) => _commonMarkableJobElement.HasPoint(point);

        /// <summary>
        /// A flow with no children skips PreExecute and PostExecute as well. When PreExecute
        /// returns false, only ExecuteJobElements is skipped, so PostExecute still runs.
        /// </summary>
        internal void Execute(ProcessingHolder parentProcessingHolder, ProcessingHolder processingHolder, MarkableConfiguration processMarkableConfiguration, Guid ownerID, int? maxFlowJobElementExecutions)
        {
            if (_children.Count == 0) return; // Do nothing if no children

            // Allow marking profile overriding.
            bool shouldExecute = PreExecute(parentProcessingHolder, processingHolder, processMarkableConfiguration, ownerID, maxFlowJobElementExecutions);

            if (shouldExecute)
            {
                ExecuteJobElements(parentProcessingHolder, processingHolder, processMarkableConfiguration, ownerID, maxFlowJobElementExecutions);
            }

            PostExecute(parentProcessingHolder, processingHolder, processMarkableConfiguration, ownerID, maxFlowJobElementExecutions);
        }

        protected abstract void ExecuteJobElements(ProcessingHolder parentProcessingHolder, ProcessingHolder processingHolder, MarkableConfiguration processMarkableConfiguration, Guid ownerID, int? maxFlowJobElementExecutions);

        /// <summary>
        /// Position -1 makes DoInsertJobElement append at the end of the child list.
        /// </summary>
        public void AddJobElement(BaseJobElement jobElement) => InsertJobElement(jobElement, -1);

        public void InsertJobElement(BaseJobElement jobElement, int position) => DoInsertJobElement(jobElement, position, _children);

        /// <summary>
        /// jobElements is normally _children, but subclasses may pass another list. The change
        /// event then reports IsElseJobElement as true.
        /// </summary>
        protected void DoInsertJobElement(BaseJobElement jobElement, int position, List<BaseJobElement> jobElements)
        {
            // Only a direct bitmap child is set here; bitmap children of a nested flow receive the
            // manager through that flow's BitmapManager setter in ApplyScanController.
            if (jobElement is BaseMarkableBitmapGraphic baseMarkableBitmapGraphic) baseMarkableBitmapGraphic.BitmapManager = BitmapManager;

            BaseScanController scanController = null;
            // With a workspace name, the named workspace is loaded and its first enabled
            // controller is fetched from the device manager. First throws when no workspace has
            // that name. Without a name, the first shared controller is used, or null when the
            // list is empty.
            if (!string.IsNullOrWhiteSpace(WorkspaceConfiguration))
            {
                WorkspaceConfiguration workspaceConfiguration = ConfigurationManager.LoadWorkspaceConfigurations().First(x => x.Name == WorkspaceConfiguration);
                string controllerName = workspaceConfiguration.ScanControllers.FirstOrDefault(x => x.IsEnabled)?.Name;
                if (!string.IsNullOrWhiteSpace(controllerName)) scanController = (BaseScanController)_deviceManager.GetDevice(controllerName);
            }
            else
            {
                scanController = ScanControllers.FirstOrDefault();
            }
            ApplyScanController(jobElement);
            
            // Recurses through nested flows so every descendant gets the same bitmap manager,
            // controller list, workspace name and device assignments. Each device slot is filled
            // only when it is still null and a scan controller was found, so an existing
            // assignment is kept.
            void ApplyScanController(BaseJobElement newJobElement)
            {
                if (newJobElement is BaseFlowJobElement childFlowJobElement)
                {
                    childFlowJobElement.BitmapManager = BitmapManager;
                    childFlowJobElement.ScanControllers = ScanControllers;
                    childFlowJobElement.WorkspaceConfiguration = WorkspaceConfiguration;
                    
                    foreach (BaseJobElement child in childFlowJobElement.Children)
                        ApplyScanController(child);
                }
                
                if (newJobElement is IScanControllerAutomation baseScanControllerAutomation &&
                    baseScanControllerAutomation.Controller is null &&
                    scanController is not null)
                    baseScanControllerAutomation.Controller = scanController;
               
                // Waiting for external start, waiting on a port and writing a port all take the
                // controller's IOController. Serial writes take SerialController, laser
                // automations take LaserController, and scan head automations take the first scan
                // head, which may be null.
                if (newJobElement is BaseWaitForExternalStartAutomation baseWaitForExternalStartAutomation &&
                    baseWaitForExternalStartAutomation.Controller is null &&
                    scanController is not null)
                    baseWaitForExternalStartAutomation.Controller = scanController.IOController;
                
                if (newJobElement is BaseWaitPortAutomation baseWaitPortAutomation &&
                    baseWaitPortAutomation.Controller is null &&
                    scanController is not null)
                    baseWaitPortAutomation.Controller = scanController.IOController;

                if (newJobElement is BaseWritePortAutomation baseWritePortAutomation &&
                    baseWritePortAutomation.Controller is null &&
                    scanController is not null)
                    baseWritePortAutomation.Controller = scanController.IOController;

                if (newJobElement is BaseWriteSerialPortAutomation baseWriteSerialPortAutomation &&
                    baseWriteSerialPortAutomation.Controller is null &&
                    scanController is not null)
                    baseWriteSerialPortAutomation.Controller = scanController.SerialController;
                
                if (newJobElement is ILaserAutomation baseLaserAutomation &&
                    baseLaserAutomation.Controller is null &&
                    scanController is not null)
                    baseLaserAutomation.Controller = scanController.LaserController;
                    
                if (newJobElement is IScanHeadAutomation baseScanHeadAutomation &&
                    baseScanHeadAutomation.ScanHead is null &&
                    scanController is not null)
                    baseScanHeadAutomation.ScanHead = scanController.ScanHeads.FirstOrDefault();
            }

            // A negative position appends. For example, adding to three children inserts at index
            // 3 while the event still reports Position -1. A position beyond Count makes
            // List.Insert throw before any event is raised.
            jobElements.Insert(position < 0 ? jobElements.Count : position, jobElement);

            // Subscribing to a nested flow lets its own insertions and removals bubble up through
            // this element's event.
            if (jobElement is BaseFlowJobElement baseFlowJobElement) baseFlowJobElement.ChildJobElementsChanged += OnChildJobElementsChanged;
            OnChildJobElementsChanged(this, new ChildJobElementsChangedEventArgs
            {
                Position = position,
                JobElement = jobElement,
                IsRemoved = false,
                IsElseJobElement = jobElements != _children
            });
        }

        public void RemoveJobElement(int position)
        {
            DoRemoveJobElement(position, _children);
        }

        protected void DoRemoveJobElement(int position, List<BaseJobElement> jobElements)
        {
            // An out-of-range position throws here, before any unsubscription or removal takes
            // place.
            BaseJobElement jobElement = jobElements[position];
            DoPreRemoveJobElement(jobElement);
            jobElements.RemoveAt(position);

            OnChildJobElementsChanged(this, new ChildJobElementsChangedEventArgs
            {
                Position = position,
                JobElement = jobElement,
                IsRemoved = true,
                IsElseJobElement = jobElements != _children
            });
        }

        public void ClearAllJobElements()
        {
            DoClearAllJobElements(_children);
        }

        protected void DoClearAllJobElements(List<BaseJobElement> jobElements)
        {
            // Each nested flow is unsubscribed before the list is emptied. The single event that
            // follows carries Position -1 and no JobElement to signal a full clear.
            foreach (var jobElement in jobElements) DoPreRemoveJobElement(jobElement);
            jobElements.Clear();

            OnChildJobElementsChanged(this, new ChildJobElementsChangedEventArgs
            {
                Position = -1,
                JobElement = null,
                IsRemoved = true,
                IsElseJobElement = jobElements != _children
            });
        }

        private void DoPreRemoveJobElement(BaseJobElement jobElement)
        {
            if (jobElement is BaseFlowJobElement baseFlowJobElement) baseFlowJobElement.ChildJobElementsChanged -= OnChildJobElementsChanged;
        }

        /// <summary>
        /// Passes the sender through unchanged, so a listener at the top of the tree can tell which
        /// flow actually changed.
        /// </summary>
        private void OnChildJobElementsChanged(object sender, ChildJobElementsChangedEventArgs e)
        {
            _childJobElementsChanged.Raise(sender, e);
        }

        /// <summary>
        /// Each call builds a new CommonFlowJobElement, wires its LocalChildJobElementIsAvailable
        /// event to the subclass handler, and runs the given holders with both configurations and
        /// the execution limit.
        /// </summary>
        protected internal void DoExecuteJobElements(ProcessingHolder processingHolder, MarkableConfiguration processMarkableConfiguration, MarkableConfiguration localProcessConfiguration, IEnumerable<JobElementHolder> jobElements, Guid ownerID, int? maxFlowJobElementExecutions)
        {
            var commonFlowJobElement = _commonFlowJobElementFactory.Invoke();
            commonFlowJobElement.OwnerID = ownerID;
            commonFlowJobElement.LocalChildJobElementIsAvailable += HandleLocalChildJobElementIsAvailable;
            commonFlowJobElement.Execute(processingHolder, processMarkableConfiguration, localProcessConfiguration, jobElements, maxFlowJobElementExecutions);
        }

        protected abstract void HandleLocalChildJobElementIsAvailable(ProcessingHolder processingHolder, JobElementHolder childJobElementHolder, MarkableConfiguration processMarkableConfiguration, Guid ownerID, int? maxFlowJobElementExecutions);

        /// <summary>
        /// Raises the public ChildJobElementProcessingStarting event with the parent and child
        /// holders, configuration and owner; it does nothing when there are no subscribers.
        /// </summary>
        protected void HandleChildJobElementProcessingStarting(ProcessingHolder processingHolder, ProcessingHolder childProcessingHolder, MarkableConfiguration processMarkableConfiguration, Guid ownerID)
        {
            var eventArgs = new ChildJobElementProcessingStartingEventArgs
            {
                ParentJobElement = processingHolder,
                JobElement = childProcessingHolder,
                ProcessMarkableConfiguration = processMarkableConfiguration,
                OwnerID = ownerID
            };

            ChildJobElementProcessingStarting?.Invoke(this, eventArgs);
        }

        /// <summary>
        /// The default lets execution proceed. An override returning false skips ExecuteJobElements
        /// but not PostExecute.
        /// </summary>
        protected internal virtual bool PreExecute(ProcessingHolder parentProcessingHolder, ProcessingHolder processingHolder, MarkableConfiguration processMarkableConfiguration, Guid ownerID, int? maxFlowJobElementExecutions)
        {
            return true;
        }

        protected internal virtual void PostExecute(ProcessingHolder parentProcessingHolder, ProcessingHolder processingHolder, MarkableConfiguration processMarkableConfiguration, Guid ownerID, int? maxFlowJobElementExecutions)
        {
        }

        /// <summary>
        /// Bitmap graphics are checked first; nested flows get the manager through their own
        /// setter, which recurses further.
        /// </summary>
        private void CopyBitmapManagerToChildJobElements()
        {
            foreach (BaseJobElement jobElement in _children)
            {
                if (jobElement is BaseMarkableBitmapGraphic baseMarkableBitmapGraphic) baseMarkableBitmapGraphic.BitmapManager = _bitmapManager;
                else if (jobElement is BaseFlowJobElement baseFlowJobElement) baseFlowJobElement.BitmapManager = _bitmapManager;
            }
        }

        /// <summary>
        /// Depth-first search that returns true at the first dynamic vector graphic at any depth.
        /// Non-dynamic graphics and other element types are passed over.
        /// </summary>
        public bool HasDynamicChild()
        {
            bool hasDynamicChild = false;

            foreach (BaseJobElement child in Children)
            {
                switch (child)
                {
                    case BaseMarkableVectorGraphic baseMarkableVectorGraphic when baseMarkableVectorGraphic.IsDynamic: return true;
                    case BaseFlowJobElement baseFlowJobElement: hasDynamicChild = baseFlowJobElement.HasDynamicChild(); break;
                }

                if (hasDynamicChild) break;
            }

            return hasDynamicChild;
        }

        /// <summary>
        /// A markable child counts when any of its execution sequences has negative Executions.
        /// Nested flows are searched recursively, and the loop stops at the first hit.
        /// </summary>
        public bool HasInfinitePassChild()
        {
            bool hasInfinitePassChild = false;

            foreach (BaseJobElement child in Children)
            {
                switch (child)
                {
                    case BaseMarkableJobElement baseMarkableJobElement: hasInfinitePassChild = baseMarkableJobElement.ExecutionSequences.Any(x => x.Executions < 0); break;
                    case BaseFlowJobElement baseFlowJobElement: hasInfinitePassChild = baseFlowJobElement.HasInfinitePassChild(); break;
                }

                if (hasInfinitePassChild) break;
            }

            return hasInfinitePassChild;
        }

        /// <summary>
        /// Any child that is not a flow makes this true at once. For example, a flow holding only
        /// an empty flow yields false, while a flow holding a flow that holds a graphic yields
        /// true.
        /// </summary>
        public bool HasNonFlowChild()
        {
            bool hasNonFlowChild = false;

            foreach (BaseJobElement child in Children)
            {
                switch (child)
                {
                    case BaseFlowJobElement baseFlowJobElement: hasNonFlowChild = baseFlowJobElement.HasNonFlowChild(); break;
                    default: return true;
                }

                if (hasNonFlowChild) break;
            }

            return hasNonFlowChild;
        }

        /// <summary>
        /// Wraps the base custom view in a JobElementSettingsHolderView fixed to pen 1 and
        /// subscribes UpdateVisibility to tab changes. It then installs a shared flow view seeded
        /// with the single-output options and the profile's ShouldMark before the views are
        /// updated.
        /// </summary>
        public override PluginSettingsView ShowUI(JobElementHolder jobElementHolder, string id, PropertyMask dirtyStatusMask)
        {
            PluginSettingsView settingsView = base.ShowUI(jobElementHolder, id, dirtyStatusMask);
            
            var contentView = new JobElementSettingsHolderView()
            {
                SettingsView = settingsView.CustomSettingsView,
                PenNumber = 1,
                HasUserEditJobsPermission = settingsView.HasUserEditPermission
            };
            settingsView.CustomSettingsView = contentView;
            contentView.ActiveTabIndexChanged += settingsView.UpdateVisibility;

            contentView.PenNumber = 1; // Flow vector graphic supports only pen 1.

            var sharedFlowJobElementSettingsView = new SharedFlowJobElementSettingsView
            {
                CanOutputSingleJobElement = CanOutputSingleJobElement,
                OutputsSingleJobElement = OutputSingleJobElement,
                JobElementHolder = jobElementHolder,
                ShouldExecute = MarkableConfiguration.MarkerProfile.ShouldMark
            };
            ((SharedJobElementSettingsView)settingsView.SharedSettingsView).SharedSettingsView = sharedFlowJobElementSettingsView;
            ((SharedJobElementSettingsView)settingsView.SharedSettingsView).ShouldHidePortValue = HasConditionValueOverride;
            
            settingsView.UpdateViews();
            return settingsView;
        }

        /// <summary>
        /// Copies the single-output choice and ShouldMark back from the shared flow view. The base
        /// callback then runs with the unwrapped view, and the holder is put back afterwards so the
        /// displayed view stays wrapped.
        /// </summary>
        public override void ShowUICallback(JobElementHolder jobElementHolder, PluginSettingsView settingsView)
        {
            var sharedJobElementSettingsView = settingsView.SharedSettingsView as SharedJobElementSettingsView;
            if(sharedJobElementSettingsView is not null &&
               sharedJobElementSettingsView.SharedSettingsView is SharedFlowJobElementSettingsView sharedFlowJobElementSettingsView)
            {
                OutputSingleJobElement = sharedFlowJobElementSettingsView.OutputsSingleJobElement;
                MarkableConfiguration.MarkerProfile.ShouldMark = sharedFlowJobElementSettingsView.ShouldExecute;
            }

            var contentView = settingsView.CustomSettingsView as JobElementSettingsHolderView;
            if (contentView is not null)
            {
                settingsView.CustomSettingsView = contentView.SettingsView; // Reassign original content view prior to show business logic.
            }

            base.ShowUICallback(jobElementHolder, settingsView);

            if (contentView is not null) settingsView.CustomSettingsView = contentView;
        }

        /// <summary>
        /// Undoes ShowUI in reverse. It drops the holder reference from the shared view, restores
        /// the original custom view, disposes the holder and clears its sub-views, and detaches
        /// UpdateVisibility before the base disposal.
        /// </summary>
        public override void DisposeUI(PluginSettingsView settingsView)
        {
            var sharedJobElementSettingsView = settingsView.SharedSettingsView as SharedJobElementSettingsView;
            if (sharedJobElementSettingsView is not null &&
                sharedJobElementSettingsView.SharedSettingsView is SharedFlowJobElementSettingsView sharedFlowJobElementSettingsView)
            {
                sharedFlowJobElementSettingsView.JobElementHolder = null;
            }

            var contentView = settingsView.CustomSettingsView as JobElementSettingsHolderView;
            if (contentView is not null)
            {
                settingsView.CustomSettingsView = contentView.SettingsView;

                contentView.Dispose();

                contentView.SettingsView = null;
                contentView.MarkerPenView = null;
                contentView.FillingsView = null;
                contentView.StatisticsViews = null;

                contentView.ActiveTabIndexChanged -= settingsView.UpdateVisibility;
            }

            base.DisposeUI(settingsView);
        }

        /// <summary>
        /// Markable children are measured with their own ModelMatrix and ignore the argument, while
        /// nested flows receive the argument unchanged. Other transformable types contribute null.
        /// The result is null when there are no transformable children.
        /// </summary>
        public Cuboid GetBoundingBox(dmat4 transformation)
        {
            Cuboid boundingBox = null;

            var transformable = _children.OfType<ITransformable>();
            foreach (ITransformable child in transformable)
            {
                Cuboid childBoundingBox = child switch
                {
                    BaseMarkableJobElement x => x.GetBoundingBox(child.MarkableConfiguration.ModelMatrix),
                    BaseFlowJobElement x => x.GetBoundingBox(transformation),
                    _ => null
                };

                boundingBox = boundingBox is null ? childBoundingBox : boundingBox.UnionWith(childBoundingBox);
            }

            return boundingBox;
        }

        /// <summary>
        /// By default every child stays editable regardless of the current iteration; subclasses
        /// may restrict this.
        /// </summary>
        protected virtual bool IsChildEditable(long currentIteration) => true;
    }
}
