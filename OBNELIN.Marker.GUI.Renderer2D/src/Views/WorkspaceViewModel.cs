/*
 * Holds the editable state of one workspace configuration and turns it into a
 * WorkspaceConfiguration. GenerateScanControllerViewModels fills one row per scan controller from
 * the device controller service. GetConfiguration copies the properties and rows into a new
 * configuration and lets it compute its fields, and UpdateSize copies those fields back into the
 * bindable points. ResultingSize, ResultingOffset and UpdateSize each build a fresh configuration,
 * so they always read the current rows and settings, and Resulting picks the field that matches
 * MultiHeadMode.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.GUI.Plugin.Services;
using OBNELIN.Marker.GUI.Plugin.Views;
using OBNELIN.Marker.Plugin;
using OBNELIN.Shared;
using OBNELIN.Shared.GUI;
using Prism.Mvvm;
using static OBNELIN.Marker.Configuration.WorkspaceConfiguration;

namespace OBNELIN.Marker.GUI.Renderer2D.Views
{
	/// <summary>
	/// One workspace configuration as edited in the workspace configuration dialog: the multi-head
	/// mode, sizes and offsets, and one row for each scan controller.
	/// </summary>
	public class WorkspaceViewModel : BindableBase
	{
		private readonly DeviceControllerService _deviceControllerService;
		private string _name;
		private bool _isDefault;
		private MultiHeadMode _multiHeadMode;
		private HomePositionMode _homePositionMode;
		private bool _useMatchingWorkspaceSize;
		private string _backgroundPath;
		/// <summary>
		/// A new workspace starts at one execution.
		/// </summary>
		private int _numberOfExecutions = 1;
		private bool _repeat;
		private int _resourceModeIndex;
		private int _correctionFileIndex;
		private double _cornerRadius;
		private double _tilingOverlap;
		/// <summary>
		/// WorkspaceSize and WorkspaceOffset start as new points so UpdateSize has something to
		/// copy into.
		/// </summary>
		private BindablePoint _workspaceSize = new BindablePoint();
		private BindablePoint _workspaceOffset = new BindablePoint();

		public WorkspaceViewModel(DeviceControllerService deviceControllerService)
		{
			_deviceControllerService = deviceControllerService;
		}

		public string Name { get => _name; set => SetProperty(ref _name, value); }

		/// <summary>
		/// Setting it hands this view model to ValidateDefault, which clears the flag on the others.
		/// </summary>
		public bool IsDefault
		{
			get => _isDefault;
			set
			{
				// ValidateDefault runs only on a real change, and it runs both when the flag is
				// cleared and when it is set.
				if (SetProperty(ref _isDefault, value))
					ValidateDefault?.Invoke(this);
			}
		}

		/// <summary>
		/// When this is null, no other workspace is touched.
		/// </summary>
		public Action<WorkspaceViewModel> ValidateDefault { get; set; }

		public MultiHeadMode MultiHeadMode { get => _multiHeadMode; set => SetProperty(ref _multiHeadMode, value); }

		public HomePositionMode HomePositionMode { get => _homePositionMode; set => SetProperty(ref _homePositionMode, value); }

		/// <summary>
		/// Only Enable and Mode of these settings reach the configuration that GetConfiguration
		/// builds.
		/// </summary>
		public MarkOntheFlySettings MotfSettings { get; set; } = new MarkOntheFlySettings();

		public OptimizationSettings OptimizationSettings { get; set; } = new OptimizationSettings();

		public bool UseMatchingWorkspaceSize { get => _useMatchingWorkspaceSize; set => SetProperty(ref _useMatchingWorkspaceSize, value); }

		public string BackgroundPath { get => _backgroundPath; set => SetProperty(ref _backgroundPath, value); }

		public int NumberOfExecutions { get => _numberOfExecutions; set => SetProperty(ref _numberOfExecutions, value); }

		public bool Repeat { get => _repeat; set => SetProperty(ref _repeat, value); }

		/// <summary>
		/// 0: the background is embedded in the job, 1: it is referenced by its path.
		/// </summary>
		public int ResourceModeIndex { get => _resourceModeIndex; set => SetProperty(ref _resourceModeIndex, value); }

		public int CorrectionFileIndex { get => _correctionFileIndex; set => SetProperty(ref _correctionFileIndex, value); }

		public double CornerRadius { get => _cornerRadius; set => SetProperty(ref _cornerRadius, value); }

		public double TilingOverlap { get => _tilingOverlap; set => SetProperty(ref _tilingOverlap, value); }

		public BindablePoint WorkspaceSize { get => _workspaceSize; set => SetProperty(ref _workspaceSize, value); }

		public BindablePoint WorkspaceOffset { get => _workspaceOffset; set => SetProperty(ref _workspaceOffset, value); }

		public BindablePoint IntersectedSize { get; set; } = new BindablePoint();

		public BindablePoint IntersectedOffset { get; set; } = new BindablePoint();

		public BindablePoint SurroundingSize { get; set; } = new BindablePoint();

		public BindablePoint SurroundingOffset { get; set; } = new BindablePoint();

		/// <summary>
		/// The field the multi-head mode uses: the intersected or the surrounding field, or the first
		/// selected scan head's field.
		/// </summary>
		public BindablePoint ResultingSize => Resulting(GetConfiguration()).Size.ToBindablePoint();

		/// <summary>
		/// Builds its own configuration, separate from the one ResultingSize builds.
		/// </summary>
		public BindablePoint ResultingOffset => Resulting(GetConfiguration()).Offset.ToBindablePoint();

		public ObservableCollection<ScanControllerViewModelWrapper> ScanControllerViewModels { get; } = new ObservableCollection<ScanControllerViewModelWrapper>();

		/// <summary>
		/// One row for every configured scan controller, with its field centred at the origin.
		/// </summary>
		public void GenerateScanControllerViewModels()
		{
			// Clear drops the previous rows together with their selection and offsets. Each new
			// row starts unselected with new points, except the field size, which is taken from
			// the scan controller.
			ScanControllerViewModels.Clear();
			// Flattens the controllers of every device controller view model and keeps only the
			// scan controllers.
			var scanControllers = _deviceControllerService.AllDeviceControllerViewModels
				.SelectMany(x => x.DeviceControllerViewModels)
				.Where(x => x.DeviceController is BaseScanController);
			foreach (var deviceControllerViewModel in scanControllers)
			{
				ScanControllerViewModels.Add(new ScanControllerViewModelWrapper
				{
					DeviceControllerViewModel = deviceControllerViewModel,
					FieldSize = ((BaseScanController)deviceControllerViewModel.DeviceController).FieldSize.ToBindablePoint()
				});
			}
		}

		/// <summary>
		/// Recomputes the intersected and surrounding fields of the selected scan heads and, when the
		/// workspace follows them, the workspace itself.
		/// </summary>
		public void UpdateSize()
		{
			// A single fresh configuration supplies all six points, so they agree with each other.
			var configuration = GetConfiguration();
			IntersectedSize.CopyFrom(configuration.IntersectedField.Size.x, configuration.IntersectedField.Size.y, configuration.IntersectedField.Size.z);
			IntersectedOffset.CopyFrom(configuration.IntersectedField.Offset.x, configuration.IntersectedField.Offset.y, configuration.IntersectedField.Offset.z);
			SurroundingSize.CopyFrom(configuration.UnifiedField.Size.x, configuration.UnifiedField.Size.y, configuration.UnifiedField.Size.z);
			SurroundingOffset.CopyFrom(configuration.UnifiedField.Offset.x, configuration.UnifiedField.Offset.y, configuration.UnifiedField.Offset.z);
			// When the workspace does not follow the heads, GetConfiguration built it from
			// WorkspaceSize and WorkspaceOffset, so these lines write the same values back.
			// Otherwise they take the size the configuration computed.
			WorkspaceSize.CopyFrom(configuration.Workspace.Size.x, configuration.Workspace.Size.y, configuration.Workspace.Size.z);
			WorkspaceOffset.CopyFrom(configuration.Workspace.Offset.x, configuration.Workspace.Offset.y, configuration.Workspace.Offset.z);
			// These properties are computed, so the view is told to read them again.
			RaisePropertyChanged(nameof(ResultingSize));
			RaisePropertyChanged(nameof(ResultingOffset));
		}

		public WorkspaceConfiguration GetConfiguration()
		{
			// EmbedBackground is true only for resource index 0. Each row becomes a
			// ScanControllerSettings named by its plugin's short label. Unselected rows stay in
			// the list with IsEnabled false, and only the X of the row's corner radius is used.
			var configuration = new WorkspaceConfiguration
			{
				Name = Name,
				IsDefault = IsDefault,
				MultiHeadMode = MultiHeadMode,
				HomePositionMode = HomePositionMode,
				UseMatchingWorkspaceSize = UseMatchingWorkspaceSize,
				CornerRadius = CornerRadius,
				OptimizationSettings = OptimizationSettings,
				BackgroundPath = BackgroundPath,
				EmbedBackground = ResourceModeIndex == 0,
				NumberOfExecutions = NumberOfExecutions,
				Repeat = Repeat,
				CorrectionFileIndex = CorrectionFileIndex,
				ScanControllers = ScanControllerViewModels.Select(x => new ScanControllerSettings
				{
					Name = x.DeviceControllerViewModel.DeviceController.PluginMetadata.ShortLabel,
					IsEnabled = x.IsSelected,
					Offset = x.FieldOffset.ToDvec3(),
					FieldSize = x.FieldSize.ToDvec3(),
					HomePosition = x.HomePosition.ToDvec3(),
					CornerRadius = x.CornerRadius.X
				}).ToList()
			};
			configuration.MotfSettings.Enable = MotfSettings.Enable;
			configuration.MotfSettings.Mode = MotfSettings.Mode;
			// Comes before the Workspace override below, so with UseMatchingWorkspaceSize false
			// the edited size and offset win over whatever this call leaves in Workspace.
			configuration.UpdateSize();
			if (!UseMatchingWorkspaceSize)
				configuration.Workspace = new Field { Size = WorkspaceSize.ToDvec3(), Offset = WorkspaceOffset.ToDvec3() };
			return configuration;
		}

		/// <summary>
		/// In any other mode the first enabled row gives the field. For example, with row A
		/// disabled and row B enabled at offset (10, 0, 0), B's offset and field size are returned.
		/// With no enabled row an empty Field is returned rather than null.
		/// </summary>
		private Field Resulting(WorkspaceConfiguration configuration) => MultiHeadMode switch
		{
			MultiHeadMode.IntersectedField => configuration.IntersectedField,
			MultiHeadMode.UnifiedField => configuration.UnifiedField,
			_ => configuration.ScanControllers.Where(x => x.IsEnabled).Select(x => new Field { Offset = x.Offset, Size = x.FieldSize }).FirstOrDefault() ?? new Field()
		};
	}

	/// <summary>
	/// A scan controller's row in a workspace: whether it takes part, and its field's offset, size,
	/// home position and corner radius.
	/// </summary>
	public class ScanControllerViewModelWrapper : BindableBase
	{
		/// <summary>
		/// Only IsSelected raises change notices; the points are replaced silently, and
		/// GetConfiguration reads all of them.
		/// </summary>
		private bool _isSelected;

		public DeviceControllerViewModel DeviceControllerViewModel { get; set; }

		public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }

		public BindablePoint FieldOffset { get; set; } = new BindablePoint();

		public BindablePoint FieldSize { get; set; } = new BindablePoint();

		public BindablePoint HomePosition { get; set; } = new BindablePoint();

		/// <summary>
		/// Kept as a point, but GetConfiguration reads only its X.
		/// </summary>
		public BindablePoint CornerRadius { get; set; } = new BindablePoint();
	}
}
