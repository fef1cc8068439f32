using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using GlmSharp;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.Events;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.Marker.GUI.Common.JobItems;
using OBNELIN.Marker.GUI.Common.Services;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.GUI.Plugin.Views;
using OBNELIN.Marker.GUI.Renderer2D.Services;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Unity;

namespace OBNELIN.Marker.GUI.Renderer2D.Views
{
	/// <summary>
	/// The document of one opened job (the content of a job pane and the data context of its 2D and
	/// 3D workspaces): the job, its undo manager and the selection, with the calls the canvases make
	/// handed on to the job definition view model through the event aggregator.
	/// </summary>
	public class MainWorkspaceViewModel : BindableBase
	{
		private readonly JobDefinitionService _jobDefinitionService;
		private readonly MarkerAPI _markerAPI;
		private JobDefinition _jobDefinition;
		private bool _suspendRender;
		private bool _isJobDirty;
		private bool _isJobExecuting;
		private bool _displayJumps;

		public MainWorkspaceViewModel(IUnityContainer container, IEventAggregator eventAggregator, MarkerAPI markerAPI,
			JobDefinitionService jobDefinitionService, JobItemHolderService jobItemHolderService, MementoService mementoService,
			ObrotorDialogService dialogService)
		{
			Container = container;
			EventAggregator = eventAggregator;
			_markerAPI = markerAPI;
			_jobDefinitionService = jobDefinitionService;
			JobItemHolderMap = jobItemHolderService.JobItemHolderMap;
			MementoService = mementoService;
			DialogService = dialogService;
			RefreshSelectedJobElementsCommand = new DelegateCommand<object>(_ =>
				EventAggregator.GetEvent<WorkspaceSelectedItemsChangedEvent>().Publish(SelectedItems.ToList()));
			EventAggregator.GetEvent<JobSettingsUpdatedEvent>().Subscribe(() => JobSettingsChanged?.Invoke());
			EventAggregator.GetEvent<SuspendRenderChangedEvent>().Subscribe(x => SuspendRender = x);
			// The remote interface's execution statistic: this job's execution time on the scan
			// controller, as the workspace computed it.
			EventAggregator.GetEvent<JobProcessingDataEvent>().Subscribe(x =>
			{
				if (x.Job == JobDefinition && ExecutionTimeMap.TryGetValue(x.ScanController, out var statistics))
					x.Reply(new Dictionary<string, object>
					{
						[x.ScanController.PluginMetadata.ShortLabel] = new { ExecutionTime = statistics.GetExecutionTime().TotalSeconds, statistics.JobElementCount, ExecutionTimeState = statistics.ExecutionTimeState.ToString() },
					});
			});
		}

		public event Action JobSettingsChanged;

		public event Action OutlineChanged;

		public event Action<dvec2> RefreshPreviewPosition;

		public event Action<dvec2> ThumbDraggingPosition;

		public IUnityContainer Container { get; }

		public IEventAggregator EventAggregator { get; }

		public ObrotorDialogService DialogService { get; }

		public MementoService MementoService { get; }

		public IJobManager JobManager => _markerAPI.JobManager;

		public ConcurrentDictionary<BaseSelectedJobItem, BaseJobItemViewModel> JobItemHolderMap { get; }

		public JobDefinition JobDefinition
		{
			get => _jobDefinition;
			set
			{
				if (SetProperty(ref _jobDefinition, value))
					RaisePropertyChanged(nameof(JobDefinitionLabel));
			}
		}

		/// <summary>
		/// The undo manager paired with this job in the job definition service.
		/// </summary>
		public IUndoRedoManager<JobDefinition> UndoRedoManager { get; set; }

		public string JobDefinitionLabel => JobDefinition?.Label;

		public IEnumerable<JobElementHolder> JobElementHolders => JobDefinition?.JobElements ?? Enumerable.Empty<JobElementHolder>();

		public ObservableCollection<BaseSelectedJobItem> SelectedItems => _jobDefinitionService.SelectedItems;

		public ICommand RefreshSelectedJobElementsCommand { get; }

		public GuiConfiguration GuiConfigurationUser =>
			_markerAPI.ConfigurationManager.LoadConfiguration<GuiConfiguration>("Gui", ConfigurationLevel.User) ?? new GuiConfiguration();

		/// <summary>The job's workspace configuration (where its scan controllers' fields lie); null when it names none.</summary>
		public WorkspaceConfiguration WorkspaceConfiguration =>
			_markerAPI.ConfigurationManager.LoadWorkspaceConfigurations().FirstOrDefault(x => x.Name == JobDefinition?.WorkspaceConfiguration);

		public GuiConfiguration GuiConfigurationSystem =>
			_markerAPI.ConfigurationManager.LoadConfiguration<GuiConfiguration>("Gui", ConfigurationLevel.System);

		/// <summary>
		/// Micrometres per canvas unit.
		/// </summary>
		public double UnitToUm { get; set; } = 1;

		public Task RenderTask { get; set; }

		/// <summary>
		/// Set by the 3D workspace of this job: renders it again (clear cache, element in edit, keep
		/// the current edit, only update the selection).
		/// </summary>
		public Func<bool, JobElementHolder, bool, bool, Task> RefreshWorkspace3DDelegate { get; set; }

		/// <summary>
		/// Set by the 3D workspace: turns its camera to the given view.
		/// </summary>
		public Action<CameraView> Camera { get; set; }

		/// <summary>
		/// Set by the 3D workspace: zooms it.
		/// </summary>
		public Action<ZoomMode> Zoom3D { get; set; }

		public ConcurrentDictionary<BaseScanController, JobStatistics> ExecutionTimeMap { get; } = new ConcurrentDictionary<BaseScanController, JobStatistics>();

		/// <summary>Whether each markable element is shown on the 2D canvas, with its place in the tree.</summary>
		public ConcurrentDictionary<BaseMarkableJobElement, Controls.ROVectorGraphicKeyDataViewModel2D> VisibilityStatusPer2DCanvas { get; } = new ConcurrentDictionary<BaseMarkableJobElement, Controls.ROVectorGraphicKeyDataViewModel2D>();

		public Dictionary<BaseJobElement, int> ExecutionOrder { get; } = new Dictionary<BaseJobElement, int>();

		public bool SuspendRender
		{
			get => _suspendRender;
			set => SetProperty(ref _suspendRender, value);
		}

		public bool IsJobDirty
		{
			get => _isJobDirty;
			set => SetProperty(ref _isJobDirty, value);
		}

		public bool IsJobExecuting
		{
			get => _isJobExecuting;
			set => SetProperty(ref _isJobExecuting, value);
		}

		public bool DisplayJumps
		{
			get => _displayJumps;
			set => SetProperty(ref _displayJumps, value);
		}

		public void RefreshWorkspace() => EventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish((false, false));

		public void CenterJobElement() => EventAggregator.GetEvent<CenterJobItemEvent>().Publish();

		public void ShowItemProperties(bool forceJobElementHolder) => EventAggregator.GetEvent<ShowJobElementPropertiesEvent>().Publish(forceJobElementHolder);

		public void SetPathStart(SelectedMetafileCommand selectedMetafileCommand) => EventAggregator.GetEvent<PathStartChangedEvent>().Publish(selectedMetafileCommand);

		public void InvokeMetafileCommandAdded((BaseMetafileCommand, VectorGraphicPath, JobElementHolder) args) =>
			EventAggregator.GetEvent<MetafileCommandAddedEvent>().Publish(args);

		public void InvokeMetafileCommandPropertiesChanged() => EventAggregator.GetEvent<MetafileCommandPropertiesChangedEvent>().Publish();

		public void RaiseOutlineChanged() => OutlineChanged?.Invoke();

		public void RaiseRefreshPreviewPosition(dvec2 position) => RefreshPreviewPosition?.Invoke(position);

		public void SendThumbDraggingPosition(dvec2 position) => ThumbDraggingPosition?.Invoke(position);

		public void UpdateTransformation() => EventAggregator.GetEvent<TransformationChangedEvent>().Publish();

		/// <summary>
		/// Adds a holder for a job element the canvas created and marks the job dirty.
		/// </summary>
		public void CreateAndAddJobElementHolder(BaseJobElement jobElement, int threadId)
		{
			JobDefinition.AddJobElement(jobElement);
			IsJobDirty = true;
		}
	}
}
