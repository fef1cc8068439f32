/*
 * Marks a focus test pattern, a stack of NumberOfLines lines stepped in Z, on the first scan head
 * of the controller that the dialog is opened with. The constructor loads the user's saved focus
 * tester settings and pen. DoOnDialogOpened picks the controller, head and shared Bias collection
 * and builds the pattern element. Start and Preview rebuild a one-element job from the current
 * properties and run it through the job manager. ApplyZBias moves the head's calibration Z bias by
 * the chosen centre line. Arm and pointer states exclude each other, and closing the dialog
 * restores pen visibilities and stops any run.
 */
using GlmSharp;
using Prism.Commands;
using Prism.Events;
using Prism.Services.Dialogs;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.Device.ScanHead;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.Events;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.Marker.GUI.Common.Properties;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.GUI.Plugin.Services;
using OBNELIN.Marker.InternalPlugin.JobElements;
using OBNELIN.Marker.InternalPlugin.JobExecutors;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.Job.Executor;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Plugin;
using OBNELIN.Shared;
using slf4net;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace OBNELIN.Marker.GUI.Plugin.Views
{
	/// <summary>
	/// DoOnDialogOpened must run before Start, Preview or ApplyZBias, because those use
	/// _activeScanHead and _markableFocusTestPattern, which are only set there.
	/// </summary>
	public class FocusFinderViewModel : BaseDialogAwareViewModel
	{
		/// <summary>
		/// Dialog parameter key for the BaseScanHead; nameof makes its value "ScanHead".
		/// </summary>
		public const string ScanHead = nameof(ScanHead);

		/// <summary>
		/// Set only in OnSelectedControllerChanged, and only when the controller has a laser
		/// controller and at least one scan head; ApplyZBias and job creation read its calibration.
		/// </summary>
		private BaseScanHead _activeScanHead;

		private readonly GuiConfiguration _guiConfigUser;
		private readonly MarkerAPI _markerAPI;
		private readonly IEventAggregator _eventAggregator;
		private readonly ILogger _logger;
		private readonly PenResolutionService _penResolutionService;

		private bool _isLaserConnected;
		private bool _hasPointer;
		private bool _isPointerChecked;
		/// <summary>
		/// The constructor fills each entry with a null element, false and the resolved pen of that
		/// number.
		/// </summary>
		private IDictionary<int, (JobElementHolder JobElement, bool Custom, MarkerPen Pen)> _penNumberResolutionMap;
		private int _penNumber;
		/// <summary>
		/// Snapshot of the shared pen editor visibilities taken before this dialog changes them;
		/// DoOnDialogClosed copies it back.
		/// </summary>
		private readonly PenPropertyConfig _oldVisibilities;
		private bool _isFieldEnabled;
		private bool _isArmLaserEnabled;
		private bool _isLaserArmed;

		private readonly JobDefinition _jobDefinition;
		private double _patternCenterLine;
		/// <summary>
		/// Default only; the constructor overwrites it from the saved configuration.
		/// </summary>
		private int _numberOfLines = 41;
		private double _lineSeparation;
		private double _lineLength;
		private double _xPosition;
		private double _yPosition;
		private double _zPosition;
		private double _zRange = 1000;
		private MarkableFocusTestPattern _markableFocusTestPattern;
		private bool _isExecuting;
		private bool _isPreviewChecked;
		/// <summary>
		/// True while a preview runs; Start keeps re-running the job as long as it stays set.
		/// </summary>
		private bool _repeat;

		public BaseScanController SelectedController
		{
			get;
			private set;
		}

		public MarkerPenViewModel MarkerPenViewModel
		{
			get;
		}

		public bool IsFieldEnabled
		{
			get => _isFieldEnabled;
			set => SetProperty(ref _isFieldEnabled, value);
		}

		public bool IsArmLaserEnabled
		{
			get => _isArmLaserEnabled;
			set => SetProperty(ref _isArmLaserEnabled, value);
		}

		public DelegateCommand ApplyZBiasCommand
		{
			get;
		}

		public AsyncCommand StartCommand
		{
			get;
		}

		public AsyncCommand PreviewCommand
		{
			get;
		}

		/// <summary>
		/// Arming first unchecks the pointer. That setter still sees _isLaserArmed as false, so the
		/// two setters don't call each other back. The arm or disarm event is then published and
		/// both commands re-query CanExecute.
		/// </summary>
		public bool IsLaserArmed
		{
			get => _isLaserArmed;
			set
			{
				if (value == _isLaserArmed)
				{
					return;
				}

				if (_isPointerChecked)
				{
					IsPointerChecked = false;
				}

				SetProperty(ref _isLaserArmed, value);
				if (_isLaserArmed)
				{
					_eventAggregator.GetEvent<ArmLaserEvent>().Publish();
				}
				else
				{
					_eventAggregator.GetEvent<DisarmLaserEvent>().Publish();
				}

				CanStartChanged();
			}
		}


		private void CanStartChanged()
		{
			StartCommand.RaiseCanExecuteChanged();
			PreviewCommand.RaiseCanExecuteChanged();
		}

		/// <summary>
		/// Mirror of IsLaserArmed: enabling the pointer disarms the laser, and the early return on
		/// an equal value ends the mutual calls.
		/// </summary>
		public bool IsPointerChecked
		{
			get => _isPointerChecked;
			set
			{
				if (value == _isPointerChecked)
				{
					return;
				}

				if (_isLaserArmed)
				{
					IsLaserArmed = false;
				}

				SetProperty(ref _isPointerChecked, value);
				if (_isPointerChecked)
				{
					_eventAggregator.GetEvent<EnablePointerEvent>().Publish();
				}
				else
				{
					_eventAggregator.GetEvent<DisablePointerEvent>().Publish();
				}

				CanStartChanged();
			}
		}

		public bool HasPointer
		{
			get => _hasPointer;
			set => SetProperty(ref _hasPointer, value);
		}

		public IDictionary<int, (JobElementHolder JobElement, bool Custom, MarkerPen Pen)> PenNumberResolutionMap
		{
			get { return _penNumberResolutionMap; }
			set { SetProperty(ref _penNumberResolutionMap, value); }
		}

		/// <summary>
		/// Every set, even to the same value, re-points the pen editor; the value must be a key of
		/// PenNumberResolutionMap and the pen set, since UpdateMarkerPen indexes both directly.
		/// </summary>
		public int PenNumber
		{
			get { return _penNumber; }
			set
			{
				SetProperty(ref _penNumber, value);
				UpdateMarkerPen();
			}
		}

		/// <summary>
		/// Forces an odd count so that one line sits at the centre. An even value moves one step
		/// further in the direction of the change: from 41, setting 42 gives 43 and setting 40
		/// gives 39.
		/// </summary>
		public int NumberOfLines
		{
			get => _numberOfLines;
			set
			{
				if (value % 2 == 0)
				{
					value = value > _numberOfLines ? value + 1 : value - 1;
				}

				SetProperty(ref _numberOfLines, value);
			}
		}

		/// <summary>
		/// Clamped to ±(NumberOfLines−1)/2, the line offsets either side of the centre: with 41
		/// lines, 25 becomes 20 and −30 becomes −20.
		/// </summary>
		public double PatternCenterLine
		{
			get => _patternCenterLine;
			set
			{
				if (value > (NumberOfLines - 1) / 2f)
				{
					value = (NumberOfLines - 1) / 2f;
				}

				if (value < -(NumberOfLines - 1) / 2f)
				{
					value = -(NumberOfLines - 1) / 2f;
				}

				SetProperty(ref _patternCenterLine, value);
			}
		}

		private void ApplyZBias()
		{
			_markableFocusTestPattern.SetDeltaZMicroMeters(DeltaZMicrometers);
			var deltaZ = _markableFocusTestPattern.DeltaZ;
			_activeScanHead.Calibration.Bias[2] += PatternCenterLine * deltaZ / 2 / 524287.5;
			Bias[2] = _activeScanHead.Calibration.Bias[2] * _activeScanHead.MaxLensTravel;
			PatternCenterLine = 0;
			RaisePropertyChanged(nameof(ZBias));
		}

		public double LineSeparation
		{
			get => _lineSeparation;
			set => SetProperty(ref _lineSeparation, value);
		}

		public double LineLength
		{
			get => _lineLength;
			set => SetProperty(ref _lineLength, value);
		}

		public double XPosition
		{
			get => _xPosition;
			set => SetProperty(ref _xPosition, value);
		}

		public double YPosition
		{
			get => _yPosition;
			set => SetProperty(ref _yPosition, value);
		}

		public double ZPosition
		{
			get => _zPosition;
			set => SetProperty(ref _zPosition, value);
		}

		public double ZRange
		{
			get => _zRange;
			set => SetProperty(ref _zRange, value);
		}

		/// <summary>
		/// Zero until the dialog is opened with a "Bias" parameter.
		/// </summary>
		public double ZBias => Bias?[2] ?? 0;

		public bool IsExecuting
		{
			get => _isExecuting;
			private set => SetProperty(ref _isExecuting, value);
		}

		public bool IsPreviewChecked
		{
			get => _isPreviewChecked;
			set => SetProperty(ref _isPreviewChecked, value);
		}

		/// <summary>
		/// Values from the user-level "Gui" configuration go through the property setters, so the
		/// saved line count is made odd on load. Pens come from a fresh job definition's top pen
		/// set.
		/// </summary>
		public FocusFinderViewModel(MarkerAPI markerAPI, IEventAggregator eventAggregator, ILogger logger, PenResolutionService penResolutionService, MarkerPenViewModel markerPenViewModel)
		{
			InternalTitle = GUIResources.FocusFinderTitle;

			_logger = logger;
			_penResolutionService = penResolutionService;

			_markerAPI = markerAPI;
			_eventAggregator = eventAggregator;

			_guiConfigUser = _markerAPI.ConfigurationManager.LoadConfiguration<GuiConfiguration>("Gui", ConfigurationLevel.User);

			MarkerPenViewModel = markerPenViewModel;
			StartCommand = new AsyncCommand(Start, CanStart);
			PreviewCommand = new AsyncCommand(Preview, CanPreview);
			ApplyZBiasCommand = new DelegateCommand(ApplyZBias);

			NumberOfLines = _guiConfigUser.FocusTester.NumberOfLines;
			ZRange = _guiConfigUser.FocusTester.ZRange;
			LineLength = _guiConfigUser.FocusTester.LineLength;
			LineSeparation = _guiConfigUser.FocusTester.LineSeparation;
			XPosition = _guiConfigUser.FocusTester.XPosition;
			YPosition = _guiConfigUser.FocusTester.YPosition;
			ZPosition = _guiConfigUser.FocusTester.ZPosition;

			// Initialize pen
			_jobDefinition = new JobDefinition();
			var topPenSet = penResolutionService.GetTopPenSet(_jobDefinition, false);
			topPenSet.InheritFromDefault();
			PenNumberResolutionMap = topPenSet.PenMap.ToDictionary(p => p.Key, p => ((JobElementHolder)null, false, Pen: p.Value));
			// Taking PenNumberResolutionMap.Count to be able to select outlined text and circled text
			PenNumber = Math.Max(Math.Min(_guiConfigUser.FocusTester.PenNumber, PenNumberResolutionMap.Count - 1), 0);
			if (_guiConfigUser.FocusTester.Pen != null)
			{
				// Saved pen values are layered onto the job's pen of the chosen number.
				_jobDefinition.PenSet[PenNumber].InheritValuesFrom(_guiConfigUser.FocusTester.Pen);
			}

			// Adjust Ramping
			foreach (var penSetPenMapEntry in _jobDefinition.PenSet.PenMap)
			{
				// Check if ramping is set
				if (!penSetPenMapEntry.Value.RampingMode.HasValue)
				{
					// Pens with no ramping mode get gain ramping with segments (0, −1) and
					// (LineLength/2, 0) at both start and end; for example, a line length of 10
					// gives (0, −1) and (5, 0).
					penSetPenMapEntry.Value.RampingMode = RampingMode.Gain;
					penSetPenMapEntry.Value.RampingStartSegments = new List<Tuple<double, double>>(2) { new Tuple<double, double>(0, -1), new Tuple<double, double>(LineLength / 2, 0) };
					penSetPenMapEntry.Value.RampingEndSegments = new List<Tuple<double, double>>(2) { new Tuple<double, double>(0, -1), new Tuple<double, double>(LineLength / 2, 0) };
				}
			}

			UpdateMarkerPen();

			// Visibilities is shared with the pen editor, so a clone is kept before the listed
			// sections are switched on or off.
			_oldVisibilities = MarkerPenViewModel.Visibilities.Clone();
			MarkerPenViewModel.Visibilities.MarkTimings = true;
			MarkerPenViewModel.Visibilities.JumpTimings = false;
			MarkerPenViewModel.Visibilities.Skywriting = false;
			MarkerPenViewModel.Visibilities.Ramping = true;
			MarkerPenViewModel.Visibilities.DashedLine = false;
			MarkerPenViewModel.Visibilities.Wobble = false;
			MarkerPenViewModel.Visibilities.MainData = false;
			MarkerPenViewModel.Visibilities.LaserData = true;
			MarkerPenViewModel.Visibilities.VelocityPowerCorrection = false;
			MarkerPenViewModel.Visibilities.Magnification = false;

			MarkerPenViewModel.HasUserPermission = true;
			EnOrDisableFields();
			CanStartChanged();
		}

		private void UpdateMarkerPen()
		{
			MarkerPenViewModel.MarkerPen = _jobDefinition.PenSet[PenNumber];
			MarkerPenViewModel.ResolvedMarkerPen = PenNumberResolutionMap[PenNumber].Pen;
			MarkerPenViewModel.DirtyStatusMaskingPen = new MarkerPen();
		}

		/// <summary>
		/// Fields are editable only with a connected laser and no job running, and pen editing is
		/// locked while a job executes.
		/// </summary>
		private void EnOrDisableFields()
		{
			IsFieldEnabled = _isLaserConnected && !IsExecuting;
			MarkerPenViewModel.HasUserPermission = !IsExecuting;
		}

		/// <summary>
		/// Needs a controller, an armed laser, and a first scan head with a correction file and a Z
		/// axis; CanPreview checks the same except for the armed laser.
		/// </summary>
		private bool CanStart()
		{
			return SelectedController != null && _isLaserArmed && !string.IsNullOrEmpty(SelectedController.ScanHeads.FirstOrDefault()?.CorrectionFile) && (SelectedController.ScanHeads.FirstOrDefault()?.HasZAxis ?? false);
		}

		private bool CanPreview()
		{
			return SelectedController != null && !string.IsNullOrEmpty(SelectedController.ScanHeads.FirstOrDefault()?.CorrectionFile) && (SelectedController.ScanHeads.FirstOrDefault()?.HasZAxis ?? false);
		}

		/// <summary>
		/// Visibilities are restored before Stop, so an exception from Stop, which is only logged,
		/// cannot skip the restore.
		/// </summary>
		public override void DoOnDialogClosed()
		{
			PenPropertyConfig.Copy(_oldVisibilities, MarkerPenViewModel.Visibilities);

			try
			{
				Stop();
			}
			catch (Exception e)
			{
				_logger.Error(e, "Error while stopping execution");
			}
		}

		/// <summary>
		/// Turns the pointer off and, if a job is running, aborts it and publishes an empty
		/// emission list.
		/// </summary>
		private void Stop()
		{
			SelectedController?.LaserController?.EnablePointer(false);
			if (IsExecuting)
			{
				SelectedController?.AbortExecution();
				_eventAggregator.GetEvent<LaserEmissionChangedEvent>().Publish(new List<JobDefinition>());
			}

			EnOrDisableFields();
			IsExecuting = false;
		}

		/// <summary>
		/// The controller is the scan head connector's Device1. Arm state is read before pointer
		/// state, and the two exclude each other. So if the hardware reports both, setting the
		/// pointer disarms the laser again. The pattern is created last so that it takes the active
		/// head's correction file, which is null when no head was picked.
		/// </summary>
		public override void DoOnDialogOpened(IDialogParameters parameters)
		{
			if (parameters.TryGetValue("Bias", out ObservableCollection<double> bias))
				Bias = bias;

			if (parameters.TryGetValue(ScanHead, out BaseScanHead scanHead))
			{
				SelectedController = (BaseScanController)scanHead.Connector.Device1;

				// Register events
				SelectedController.ScanControllerError += SelectedControllerOnScanControllerError;
				OnSelectedControllerChanged();
				IsLaserArmed = SelectedController.LaserController?.GetLaserArmed() ?? false;
				IsPointerChecked = SelectedController.LaserController?.GetPointerEnabled() ?? false;
			}

			_markableFocusTestPattern = new MarkableFocusTestPattern()
			{
				PluginMetadata =
				{
					ShortLabel = "test pattern"
				},
				CorrectionFile = _activeScanHead?.CorrectionFile
			};
		}

		public ObservableCollection<double> Bias { get; private set; }

		/// <summary>
		/// Only action index 0 saves: the settings, the pen and its number go back into the user
		/// "Gui" configuration before the base action runs.
		/// </summary>
		protected override Task<bool> DoAction()
		{
			if (SelectedActionIndex != 0)
				return base.DoAction();

			if (SelectedController != null)
			{
				_guiConfigUser.FocusTester.ScanControllerLabel = SelectedController.PluginMetadata.ShortLabel;
			}
			_guiConfigUser.FocusTester.ZRange = ZRange;
			_guiConfigUser.FocusTester.NumberOfLines = NumberOfLines;
			_guiConfigUser.FocusTester.LineLength = LineLength;
			_guiConfigUser.FocusTester.LineSeparation = LineSeparation;
			_guiConfigUser.FocusTester.XPosition = XPosition;
			_guiConfigUser.FocusTester.YPosition = YPosition;
			_guiConfigUser.FocusTester.ZPosition = ZPosition;
			_guiConfigUser.FocusTester.Pen = _jobDefinition.PenSet[PenNumber];
			_guiConfigUser.FocusTester.PenNumber = PenNumber;

			_markerAPI.ConfigurationManager.SaveConfiguration(_guiConfigUser, "Gui", ConfigurationLevel.User);

			return base.DoAction();
		}

		/// <summary>
		/// A missing controller counts as busy and only shows the message. Otherwise the job runs
		/// once, or repeatedly while _repeat stays set by Preview.
		/// </summary>
		private async Task Start()
		{
			_logger.Debug("StartLaserDiagnostics() invoked ...");

			var isCardBusy = SelectedController?.IsExecutionInProgress() ?? true;

			if (isCardBusy)
			{
				_eventAggregator.GetEvent<ShowModalMessageEvent>()
					.Publish(new ModalMessage(ModalMessage.MessageCategory.Information, nameof(FocusFinderViewModel))
					{
						Title = "Resource busy",
						Message = $"Stop the process on card {SelectedController?.SerialNumber}!"
					});
			}
			else
			{
				do
				{
					await CreateAndExecuteLaserOnJob(false);
				} while (_repeat);
			}

			EnOrDisableFields();
		}

		/// <summary>
		/// Works as a toggle. The first call turns the pointer on, which disarms the laser, and
		/// loops Start. A second call clears _repeat and aborts the current run. When the loop
		/// ends, the earlier pointer state is restored.
		/// </summary>
		private async Task Preview()
		{
			if (!_repeat)
			{
				IsPreviewChecked = true;
				var previousPointerChecked = IsPointerChecked;
				IsPointerChecked = true;
				_repeat = true;
				try
				{
					await Start();
				}
				finally
				{
					IsPointerChecked = previousPointerChecked;
					IsPreviewChecked = false;
					_repeat = false;
				}
			}
			else
			{
				_repeat = false;
				Stop();
			}
		}

		/// <summary>
		/// The pattern gets a 1×1×NumberOfLines grid with height (NumberOfLines−1)·LineSeparation;
		/// for example, 41 lines at 0.5 give 20.
		/// </summary>
		private async Task CreateAndExecuteLaserOnJob(bool repeat)
		{
			_markableFocusTestPattern.ZPosition = ZPosition;
			_markableFocusTestPattern.GridPoints = new ivec3(1, 1, NumberOfLines);
			_markableFocusTestPattern.Height = (NumberOfLines - 1) * LineSeparation;
			_markableFocusTestPattern.PenNumber = PenNumber;
			_markableFocusTestPattern.Width = LineLength;
			_markableFocusTestPattern.MarkableConfiguration.Offset = new dvec3(XPosition, YPosition, ZPosition);
			_markableFocusTestPattern.SetDeltaZMicroMeters(DeltaZMicrometers);
			_markableFocusTestPattern.ConfiguredZBias = _activeScanHead.Calibration.Bias[2];

			// Add pen for text (without ramping)
			var textPenWithoutRamping = new MarkerPen().CopyFrom(_jobDefinition.PenSet[PenNumber]);
			textPenWithoutRamping.InheritValuesFrom(_penResolutionService.GetTopPenSet(_jobDefinition, false)[PenNumber]);
			textPenWithoutRamping.RampingMode = RampingMode.None;
			// Highest existing pen key plus one; an empty pen map gives a default key of 0, so the
			// text pen becomes 1.
			var textPenNumber = _jobDefinition.PenSet.PenMap.DefaultIfEmpty().Max(m => m.Key) + 1;
			_jobDefinition.PenSet.AddPen(textPenNumber, textPenWithoutRamping);

			_markableFocusTestPattern.TextPenNumber = textPenNumber;

			// The job is rebuilt to hold only the selected controller and the single pattern
			// element.
			_jobDefinition.ScanControllers.Clear();
			_jobDefinition.ScanControllers.Add(SelectedController);

			_jobDefinition.ClearAllJobElements();
			_jobDefinition.AddJobElement(_markableFocusTestPattern);

			_jobDefinition.Repeat = repeat;

			EnOrDisableFields();
			// A dry run comes first, then validation against the workspace configuration named by
			// the job. Any validation result throws before the laser runs.
			await _markerAPI.JobManager.DryRunAsync(_jobDefinition)
				.ConfigureAwait(true);

			var wrkSpcCnfg = _markerAPI
				.ConfigurationManager
				.LoadWorkspaceConfigurations()
				.FirstOrDefault(x => x.Name == _jobDefinition.WorkspaceConfiguration);

			var (result, _, _) = _markerAPI.JobManager.ValidateJobDefinition(_jobDefinition, wrkSpcCnfg);
			if (result != null && result.Any())
				throw new ApplicationException("Marking pattern was out of field!");

			// An abort raised through Stop ends the run quietly, and IsExecuting is cleared in
			// every case.
			try
			{
				IsExecuting = true;
				await _markerAPI.JobManager.RunAsync(_jobDefinition, typeof(OnHostJobExecutor));
			}
			catch (ExecutionAbortedException)
			{
			}
			finally
			{
				IsExecuting = false;
			}
		}

		/// <summary>
		/// ZRange split over the NumberOfLines−1 gaps between lines, e.g. 1000 over 41 lines gives
		/// 25; a single line gets the whole range.
		/// </summary>
		private double DeltaZMicrometers => NumberOfLines != 1 ? ZRange / (NumberOfLines - 1) : ZRange;

		/// <summary>
		/// Passes the controller to the pen editor even when it is null. Only with a laser
		/// controller and at least one scan head does it pick the first head, mark the laser
		/// connected, enable arming and refresh both commands.
		/// </summary>
		private void OnSelectedControllerChanged()
		{
			MarkerPenViewModel.ScanControllerToUse = SelectedController;
			if (SelectedController == null) return;
			if (SelectedController.LaserController == null) return;
			if (!SelectedController.ScanHeads.Any()) return;
			_activeScanHead = SelectedController.ScanHeads.FirstOrDefault();
			_isLaserConnected = true;
			IsArmLaserEnabled = true;
			IsPointerChecked = SelectedController.LaserController.GetPointerEnabled();
			HasPointer = SelectedController.LaserController.LaserProfile.EnablePointer;
			EnOrDisableFields();
			CanStartChanged();
		}

		/// <summary>
		/// Any scan controller error marks the dialog as not executing.
		/// </summary>
		private void SelectedControllerOnScanControllerError(object sender, ScannerErrorEventArgs e)
		{
			IsExecuting = false;
		}
	}
}
