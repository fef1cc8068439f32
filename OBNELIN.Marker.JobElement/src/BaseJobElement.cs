/*
 * Connects a job element to the device manager, the job element manager, the variable manager, the
 * application configuration and its own I/O port condition, all resolved once at construction. The
 * settings UI flows through a fixed chain: ShowUI builds a shared condition panel plus an optional
 * custom panel, ShowUICallback writes the panel back into the chosen condition, and DisposeUI
 * detaches what ShowUI attached. Each of these steps works on a holder's condition when a holder
 * is passed and on the element's own Condition otherwise. CompareWith marks condition fields that
 * differ between two elements in a PropertyMask so that multi-element editing can show mixed
 * values. UpdateField sets a field and marks the element dirty under a lock.
 */
using System;
using System.Linq;

using OBNELIN.Marker.Common;
using OBNELIN.Marker.Common.VariableManager;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.IOController;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.DependencyFactory;
using OBNELIN.Marker.JobElement.GUI;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;
using PropertyMask = OBNELIN.Marker.Common.PropertyMask;

namespace OBNELIN.Marker.JobElement
{
    using System.Windows.Controls;

    /// <summary>
    /// Subclasses supply the custom settings panel and its write-back through the abstract DoShowUI
    /// and DoShowUICallback, and may add mask-based editing and comparison through the virtual
    /// overloads.
    /// </summary>
    public abstract class BaseJobElement : BasePlugin
    {
        /// <summary>
        /// Used only by CopyFrom, which delegates the copy to the manager's holder-to-holder copy.
        /// </summary>
        private IJobElementManager _jobElementManager;
        protected IVariableManager VariableManager { get; private set; }

        protected IDeviceManager DeviceManager { get; private set; }

        public Guid JobElementID { get; set; }

        /// <summary>Joins the element type and its holder's index into an execution ID.</summary>
        public const string _separator = "#";

        /// <summary>The holder that holds this element, set when the holder takes it.</summary>
        [Newtonsoft.Json.JsonIgnore]
        public JobElementHolder JobElementHolder { get; internal set; }

        /// <summary>The panel the workspace drew this element as.</summary>
        [Newtonsoft.Json.JsonIgnore]
        public VectorGraphicElement.BaseJobElementPanel JobElementArtifact { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public string DisplayLabel => PluginMetadata?.ShortLabel;

        /// <summary>The element type and its holder's index, joined by _separator.</summary>
        [Newtonsoft.Json.JsonIgnore]
        public string ExecutionID => GetType().FullName + _separator + (JobElementHolder?.IndexNumber ?? 0);

        /// <summary>Whether the element's run time counts into the job's duration estimation.</summary>
        [Newtonsoft.Json.JsonIgnore]
        public virtual bool UseForDurationEstimation => this is IMarkableJobElement;

        /// <summary>
        /// Read once in InjectDependencies from the application-level configuration, so later
        /// configuration changes are not seen by an existing element.
        /// </summary>
        protected string ApplicationDataDirectory { get; private set; }

        /// <summary>
        /// Starts true at construction and is set true by UpdateField and by every ShowUICallback;
        /// no code here sets it back to false.
        /// </summary>
        public bool IsDirty { get; set; }

        /// <summary>
        /// Guards the compare-and-set in UpdateField so that a concurrent update cannot be lost
        /// between the check and the IsDirty write.
        /// </summary>
        protected object DirtyFlagLocker { get; }

        /// <summary>
        /// The element's own condition, used wherever a method gets a null holder; a non-null
        /// holder's Condition takes its place.
        /// </summary>
        public IOPortCondition Condition { get; private set; }

        public PropertyMask PropertyMask { get; set; }

        public string VariableScopeName { get; set; }

        /// <summary>
        /// Handed to the shared settings panel as its AddPortDelegate in ShowUI and cleared in
        /// DisposeUI.
        /// </summary>
        public Action<BaseIOController> ShowConditionControllerUIDelegate { get; set; }

        /// <summary>
        /// Set by ShowUI to the open panel's port-changed handler and cleared by DisposeUI, so it
        /// is null whenever no panel is shown.
        /// </summary>
        protected Action<JobElementHolder> DoHandleConditionPortChangedDelegate { get; set; }

        /// <summary>
        /// Every new element gets a fresh ID and starts dirty; a derived constructor runs only
        /// after these dependencies have been resolved.
        /// </summary>
        protected BaseJobElement()
        {
            JobElementID = Guid.NewGuid();
            DirtyFlagLocker = new object();
            IsDirty = true;
            this.InjectDependencies();
        }

        private void InjectDependencies()
        {
            var deviceManager = InstanceResolver.Create<IDeviceManager>();
            DeviceManager = deviceManager;

            var jobElementManager = InstanceResolver.Create<IJobElementManager>();
            _jobElementManager = jobElementManager;

            var variableManager = InstanceResolver.Create<IVariableManager>();
            VariableManager = variableManager;

            var configurationManager = InstanceResolver.Create<IConfigurationManager>();
            var configurationLevel = ConfigurationLevel.Application;
            ApplicationDataDirectory = configurationManager.LoadApplicationConfiguration(configurationLevel).ApplicationDataDirectory;
            Condition = InstanceResolver.Create<IOPortCondition>();
        }

        /// <summary>
        /// Refreshes the port definition of the holder's condition, or of the element's own
        /// condition when the holder is null, and then lets any open settings panel react; when no
        /// panel is open the delegate is null and nothing further happens.
        /// </summary>
        public void HandleConditionPortChanged(JobElementHolder jobElementHolder)
        {
            var condition = jobElementHolder != null ? jobElementHolder.Condition : Condition;
            condition.RefreshPortDefinition();

            DoHandleConditionPortChangedDelegate?.Invoke(jobElementHolder);
        }

        /// <summary>
        /// Wraps both elements in temporary holders so that the manager's holder copy can be reused
        /// for plain elements. A null source leaves this element unchanged, and the method returns
        /// this element in both cases so calls can be chained.
        /// </summary>
        public BaseJobElement CopyFrom(BaseJobElement source)
        {
            if (source == null)
                return this;

            var sourceHolder = new JobElementHolder();
            sourceHolder.SetJobElement(source);

            var thisHolder = new JobElementHolder();
            thisHolder.SetJobElement(this);

            _jobElementManager.CopyJobElementHolder(sourceHolder, thisHolder);

            return this;
        }

        /// <summary>
        /// Sealed so that every plain-plugin ShowUI call reaches the holder-aware overload with no
        /// holder and no mask.
        /// </summary>
        public sealed override PluginSettingsView ShowUI(string id)
        {
            return this.ShowUI(null, id);
        }

        public PluginSettingsView ShowUI(JobElementHolder jobElementHolder, string id)
        {
            return this.ShowUI(jobElementHolder, id, null);
        }

        public virtual PluginSettingsView ShowUI(JobElementHolder jobElementHolder, string id, PropertyMask dirtyStatusMask)
        {
            // The base plugin view is built first, and the shared condition panel and the custom
            // panel are then attached to it.
            var view = base.ShowUI(id);
            view.SharedPluginSettingsView.ShouldShowDescription = true;
            var sharedJobElementSettings = new SharedJobElementSettingsView { JobElementHolder = jobElementHolder, HasUserEditJobsPermission = true, Mask = dirtyStatusMask };
            var condition = jobElementHolder != null ? jobElementHolder.Condition : Condition;
            // Controllers are listed in a fixed order: I/O controllers that belong to scan
            // controllers come first, then standalone I/O controllers; SelectedController falls
            // back to the first entry when the condition has none.
            foreach (var deviceController in DeviceManager.Devices.Where(x => x is BaseScanController scanController && scanController.IOController != null))
            {
                sharedJobElementSettings.Controllers.Add(((BaseScanController)deviceController).IOController);
            }

            foreach (var deviceController in DeviceManager.Devices.Where(x => x is BaseIOController))
            {
                sharedJobElementSettings.Controllers.Add((BaseIOController)deviceController);
            }
            sharedJobElementSettings.SelectedController = condition.Controller ?? sharedJobElementSettings.Controllers.FirstOrDefault();
            // A port is only preselected when some controller is selected, falling back to the
            // first port when the condition has no port definition.
            if (sharedJobElementSettings.SelectedController != null)
                sharedJobElementSettings.SelectedPort = condition.PortDefinition ?? sharedJobElementSettings.Ports.FirstOrDefault();
            // PortChanged is true when the stored port object is no longer in its controller's
            // port list but a port with the same name is. For example, a stored port named "In1"
            // that is missing by reference while the controller still lists a port named "In1"
            // counts as changed.
            sharedJobElementSettings.PortChanged = (condition.Controller != null && condition.PortDefinition != null) &&
                                                   (!condition.Controller.Ports.Contains(condition.PortDefinition) &&
                                                    condition.Controller.Ports.Any(x => x != null && x.Name == condition.PortDefinition.Name));
            // PortFound is false only when a port is set, it is absent from its controller's list
            // (or there is no controller), and no same-named port exists.
            sharedJobElementSettings.PortFound = condition.PortDefinition == null || condition.Controller?.Ports.Contains(condition.PortDefinition) == true || sharedJobElementSettings.PortChanged;
            sharedJobElementSettings.PortValue = condition.PortValue;
            sharedJobElementSettings.IsBinning = condition.UseCondition;
            sharedJobElementSettings.AheadOfTimeEvaluation = condition.AheadOfTimeEvaluation;
            sharedJobElementSettings.AddPortDelegate = ShowConditionControllerUIDelegate;
            // Lets HandleConditionPortChanged forward port changes to this panel while it is open.
            DoHandleConditionPortChangedDelegate = sharedJobElementSettings.HandlePortChanged;
            view.SharedSettingsView = sharedJobElementSettings;

            Control customSettingsView = null;

            // A null mask means single-element editing and uses the abstract DoShowUI. A
            // MarkableJobElementMask uses the mask-aware overload. Any other mask type leaves the
            // view with no custom panel.
            if (dirtyStatusMask == null)
            {
                customSettingsView = DoShowUI(jobElementHolder, id);
            }
            else if (dirtyStatusMask is MarkableJobElementMask)
            {
                customSettingsView = DoShowUI(jobElementHolder, id, dirtyStatusMask);
            }

            BaseJobElementSettingsView baseJobElementSettingsView;
            if (customSettingsView != null)
            {
                view.CustomSettingsView = customSettingsView;
                view.CustomSettingsView.IsEnabled = true;
                baseJobElementSettingsView = customSettingsView as BaseJobElementSettingsView;
                if (baseJobElementSettingsView != null)
                {
                    // Removing each handler before adding it keeps a handler from being attached
                    // twice when the same custom panel is shown again.
                    sharedJobElementSettings.BinningChanged -= baseJobElementSettingsView.OnUseConditionChanged;
                    sharedJobElementSettings.BinningChanged += baseJobElementSettingsView.OnUseConditionChanged;
                    sharedJobElementSettings.PortDefinitionChanged -= baseJobElementSettingsView.OnConditionSelectedPortChanged;
                    sharedJobElementSettings.PortDefinitionChanged += baseJobElementSettingsView.OnConditionSelectedPortChanged;
                }
            }

            return view;
        }

        public sealed override void ShowUICallback(PluginSettingsView settingsView)
        {
            this.ShowUICallback(null, settingsView);
        }

        /// <summary>
        /// Copies the shared panel into the condition and then lets the subclass apply its own
        /// panel; the element is marked dirty afterwards whatever the outcome.
        /// </summary>
        public virtual void ShowUICallback(JobElementHolder jobElementHolder, PluginSettingsView settingsView)
        {
            var condition = jobElementHolder != null ? jobElementHolder.Condition : Condition;
            PropertyMask mask = null;
            var sharedJobElementSettings = settingsView.SharedSettingsView as SharedJobElementSettingsView;
            if (sharedJobElementSettings != null)
            {
                mask = sharedJobElementSettings.Mask;

                var isBinning = MultipleValuesFlag.None;
                var selectedController = MultipleValuesFlag.None;
                var selectedPort = MultipleValuesFlag.None;
                var portValue = MultipleValuesFlag.None;
                var aheadOfTimeEvaluation = MultipleValuesFlag.None;
                // With a mask, each condition field's flag is looked up under the shared panel's
                // property name so that only fields the user changed are written back.
                if (mask != null)
                {
                    var maskKey = mask.GetPropertyFullName(typeof(SharedJobElementSettingsView), nameof(SharedJobElementSettingsView.IsBinning));
                    isBinning = mask.PropertyMap[maskKey];
                    
                    maskKey = mask.GetPropertyFullName(typeof(SharedJobElementSettingsView), nameof(SharedJobElementSettingsView.SelectedController));
                    selectedController = mask.PropertyMap[maskKey];

                    maskKey = mask.GetPropertyFullName(typeof(SharedJobElementSettingsView), nameof(SharedJobElementSettingsView.SelectedPort));
                    selectedPort = mask.PropertyMap[maskKey];

                    maskKey = mask.GetPropertyFullName(typeof(SharedJobElementSettingsView), nameof(SharedJobElementSettingsView.PortValue));
                    portValue = mask.PropertyMap[maskKey];

                    maskKey = mask.GetPropertyFullName(typeof(SharedJobElementSettingsView), nameof(SharedJobElementSettingsView.AheadOfTimeEvaluation));
                    aheadOfTimeEvaluation = mask.PropertyMap[maskKey];
                }

                // With no mask every field is written. With a mask only fields flagged Changed are
                // written, and a null (mixed) panel value becomes false or zero through
                // GetValueOrDefault.
                if (mask == null || isBinning.HasFlag(MultipleValuesFlag.Changed))
                    condition.UseCondition = sharedJobElementSettings.IsBinning.GetValueOrDefault();

                if (mask == null || selectedController.HasFlag(MultipleValuesFlag.Changed))
                    condition.Controller = sharedJobElementSettings.SelectedController;

                if (mask == null || selectedPort.HasFlag(MultipleValuesFlag.Changed))
                    condition.PortDefinition = sharedJobElementSettings.SelectedPort;

                if (mask == null || portValue.HasFlag(MultipleValuesFlag.Changed))
                    condition.PortValue = sharedJobElementSettings.PortValue.GetValueOrDefault();

                if (mask == null || aheadOfTimeEvaluation.HasFlag(MultipleValuesFlag.Changed))
                    condition.AheadOfTimeEvaluation = sharedJobElementSettings.AheadOfTimeEvaluation.GetValueOrDefault();
            }

            // The base plugin callback runs only in single-element editing; a
            // MarkableJobElementMask runs the subclass callback alone, and any other mask type
            // runs neither.
            if (mask == null)
            {
                DoShowUICallback(jobElementHolder, settingsView);
                base.ShowUICallback(settingsView);
            }
            else if (mask is MarkableJobElementMask)
            {
                DoShowUICallback(jobElementHolder, settingsView);
            }
            this.IsDirty = true;
        }

        /// <summary>
        /// Empty by default; subclasses may override it to react when the user cancels the settings
        /// view.
        /// </summary>
        public virtual void ShowUICancelCallback(JobElementHolder jobElementHolder, PluginSettingsView settingsView)
        {
        }

        /// <summary>
        /// Runs the subclass cleanup first, then breaks the links ShowUI created between the shared
        /// panel, the custom panel and this element before the base plugin disposes the view.
        /// </summary>
        public override void DisposeUI(PluginSettingsView settingsView)
        {
            this.DoDisposeUI(settingsView);
            var sharedJobElementSettings = settingsView.SharedSettingsView as SharedJobElementSettingsView;
            if (sharedJobElementSettings != null)
            {
                sharedJobElementSettings.SelectedController = null;
                sharedJobElementSettings.Controllers.Clear();
                sharedJobElementSettings.AddPortDelegate = null;
                sharedJobElementSettings.SharedSettingsView = null;

                var baseJobElementSettingsView = settingsView.CustomSettingsView as BaseJobElementSettingsView;
                if (baseJobElementSettingsView != null)
                {
                    sharedJobElementSettings.BinningChanged -= baseJobElementSettingsView.OnUseConditionChanged;
                    sharedJobElementSettings.PortDefinitionChanged -= baseJobElementSettingsView.OnConditionSelectedPortChanged;
                }
            }
            // Clearing both delegates stops HandleConditionPortChanged and the add-port action
            // from reaching a disposed panel.
            DoHandleConditionPortChangedDelegate = null;
            ShowConditionControllerUIDelegate = null;

            base.DisposeUI(settingsView);
        }

        /// <summary>
        /// Adds the Different flag for each condition field whose values differ between the two
        /// elements, never removing a flag already set, so calling this across many elements
        /// gathers every difference into one mask. It throws when other is null, and it finishes
        /// with DoCompareWith for subclass fields.
        /// </summary>
        public virtual void CompareWith(JobElementHolder jobElementHolder, JobElementHolder other, PropertyMask dirtyStatusMask)
        {
            if (other == null)
                throw new ApplicationException("Parameter \"other\" cannot be null");
            var condition = jobElementHolder != null ? jobElementHolder.Condition : Condition;
            // The other side follows the same rule as this side: with a holder, the other holder's
            // condition is used; without one, the other element's own condition is used.
            var otherCondition = jobElementHolder != null ? other.Condition : other.JobElement.Condition;

            var maskKey = dirtyStatusMask.GetPropertyFullName(typeof(SharedJobElementSettingsView), nameof(SharedJobElementSettingsView.SelectedController));
            var selectDevicesMask = dirtyStatusMask.PropertyMap[maskKey];
            // Values are compared with object.Equals, so controllers and port definitions count as
            // equal only under their own Equals implementations.
            if (!selectDevicesMask.HasFlag(MultipleValuesFlag.Different) &&
                !Equals(condition.Controller, otherCondition.Controller))
                selectDevicesMask = dirtyStatusMask.AddFlag(maskKey, MultipleValuesFlag.Different);

            maskKey = dirtyStatusMask.GetPropertyFullName(typeof(SharedJobElementSettingsView), nameof(SharedJobElementSettingsView.SelectedPort));
            var selectedPortMask = dirtyStatusMask.PropertyMap[maskKey];
            if (!selectedPortMask.HasFlag(MultipleValuesFlag.Different) &&
                !Equals(condition.PortDefinition, otherCondition.PortDefinition))
                selectedPortMask = dirtyStatusMask.AddFlag(maskKey, MultipleValuesFlag.Different);

            maskKey = dirtyStatusMask.GetPropertyFullName(typeof(SharedJobElementSettingsView), nameof(SharedJobElementSettingsView.PortValue));
            var portValueMask = dirtyStatusMask.PropertyMap[maskKey];
            if (!portValueMask.HasFlag(MultipleValuesFlag.Different) &&
                !Equals(condition.PortValue, otherCondition.PortValue))
                portValueMask = dirtyStatusMask.AddFlag(maskKey, MultipleValuesFlag.Different);

            maskKey = dirtyStatusMask.GetPropertyFullName(typeof(SharedJobElementSettingsView), nameof(SharedJobElementSettingsView.AheadOfTimeEvaluation));
            var aheadOfTimeEvaluationMask = dirtyStatusMask.PropertyMap[maskKey];
            if (!aheadOfTimeEvaluationMask.HasFlag(MultipleValuesFlag.Different) &&
                !Equals(condition.AheadOfTimeEvaluation, otherCondition.AheadOfTimeEvaluation))
                aheadOfTimeEvaluationMask = dirtyStatusMask.AddFlag(maskKey, MultipleValuesFlag.Different);

            maskKey = dirtyStatusMask.GetPropertyFullName(typeof(SharedJobElementSettingsView), nameof(SharedJobElementSettingsView.IsBinning));
            var binningMask = dirtyStatusMask.PropertyMap[maskKey];
            // Binning is shown as mixed when the elements differ in using the condition, or when at
            // least one element uses the condition and some condition field differs; differences
            // with binning off on both sides are ignored.
            if (!binningMask.HasFlag(MultipleValuesFlag.Different) && 
                (condition.UseCondition || otherCondition.UseCondition) && 
                (
                    condition.UseCondition != otherCondition.UseCondition ||
                    selectDevicesMask.HasFlag(MultipleValuesFlag.Different) ||
                    selectedPortMask.HasFlag(MultipleValuesFlag.Different) ||
                    portValueMask.HasFlag(MultipleValuesFlag.Different) ||
                    aheadOfTimeEvaluationMask.HasFlag(MultipleValuesFlag.Different)
                ))
                dirtyStatusMask.AddFlag(maskKey, MultipleValuesFlag.Different);

            // Runs after the shared condition fields so that subclass comparisons add to the same
            // mask.
            this.DoCompareWith(jobElementHolder, other, dirtyStatusMask);
        }

        /// <summary>
        /// Returns a new PropertyMask from the base implementation; subclasses supply their own
        /// through DoGetUIMask.
        /// </summary>
        public PropertyMask GetUIMask()
        {
            return this.DoGetUIMask();
        }

        /// <summary>
        /// Empty by default; subclasses add Different flags for their own properties here.
        /// </summary>
        protected virtual void DoCompareWith(JobElementHolder jobElementHolder, JobElementHolder other, PropertyMask dirtyStatusMask)
        {
        }

        /// <summary>
        /// The public property of this element named <paramref name="propertyName"/>, to be set from
        /// text; null when the element has no such property.
        /// </summary>
        public JobElementProperty FindProperty(string propertyName)
        {
            var propertyInfo = GetType().GetProperty(propertyName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            return propertyInfo == null ? null : new JobElementProperty(this, propertyInfo);
        }

        /// <summary>
        /// Sealed so that plain-plugin calls reach the holder-aware abstract overload with no
        /// holder.
        /// </summary>
        protected sealed override Control DoShowUI(string id)
        {
            return this.DoShowUI(null, id);
        }

        protected abstract Control DoShowUI(JobElementHolder jobElementHolder, string id);

        /// <summary>
        /// The base version requires a mask and returns null, so with a MarkableJobElementMask
        /// there is no custom panel unless a subclass overrides this method.
        /// </summary>
        protected virtual Control DoShowUI(JobElementHolder jobElementHolder, string id, PropertyMask dirtyStatusMask)
        {
            if (dirtyStatusMask == null)
                throw new ApplicationException("The mask must not be null.");
            return null;
        }

        protected sealed override void DoShowUICallback(PluginSettingsView settingsView)
        {
            this.DoShowUICallback(null, settingsView);
        }

        protected abstract void DoShowUICallback(JobElementHolder jobElementHolder, PluginSettingsView settingsView);

        protected virtual PropertyMask DoGetUIMask()
        {
            return new PropertyMask();
        }

        /// <summary>
        /// Assigns the value and marks the element dirty only when it actually differs from the
        /// field. For example, with a field of 5, passing 5 leaves IsDirty untouched and passing 6
        /// sets the field to 6 and IsDirty to true. A null value replaces only a non-null field.
        /// </summary>
        protected void UpdateField<T>(ref T field, T value)
        {
            lock (DirtyFlagLocker)
            {
                if ((value != null && !value.Equals(field)) || (value == null && field != null))
                {
                    field = value;
                    IsDirty = true;
                }
            }
        }

        /// <summary>
        /// Returns an empty string unless a subclass overrides it.
        /// </summary>
        protected virtual string GenerateLocalTag()
        {
            return string.Empty;
        }
    }
}
