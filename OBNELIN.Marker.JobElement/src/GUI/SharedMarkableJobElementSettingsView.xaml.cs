/*
 * Backs a WPF settings panel that serves as its own data context. It exposes job element marking
 * settings for binding, such as passes, pen number, marking mode, scan controller choice and
 * execution sequences. Most settings are read and written through GetMaskedProperty and
 * SetMaskedProperty, keyed by this type and a property name. Several handlers also change the
 * shared Mask directly, by adding or removing its flags or by calling UpdateMask, and then raise
 * its change so the flags follow user edits. Scan controller state passes from the
 * AvailableScanControllers setter into ScancontrollerExpanded, and the transformation properties
 * forward to TransformationView.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using GlmSharp;
using Prism.Commands;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Common.GUI;
using OBNELIN.Marker.Profile.Model;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.GUI;
using OBNELIN.Shared;

namespace OBNELIN.Marker.JobElement.GUI
{
	public partial class SharedMarkableJobElementSettingsView : BaseSettingsView
	{
		private Visibility _scanControllerVis;
		private Visibility _transformationVis;
		private double? _jobElementExecutions;
		private MarkingMode? _jobElementMarkingMode;
		private bool? _jobElementShouldMark; 
		private bool _isFillable;
		private ObservableCollection<ScanControllerViewModel> _availableScanControllers;
		private IDictionary<int, (JobElementHolder jobElementHolder, bool isOutlineChange, MarkerPen pen)> _penNumberResolutionMap;
		private int? _penNumber;
		private int _defaultPenNumber;
		private bool? _scancontrollerExpanded;
		private bool? _isInfinitePasses;
		/// <summary>
		/// False until ScancontrollerExpanded is first set; after that, each set of
		/// ScancontrollerExpanded clears every controller's selection before it stores the new
		/// value.
		/// </summary>
		private bool _hasAssignedAvailableScanControllers;
		private ObservableCollection<ExecutionSequenceViewModel> _executionSequences;
		private bool? _isAlternate;
		private IterationLevel? _jobElementIterationLevel;
		private bool _hasFilling;
		private bool _supportIterationLevel;
		
		private bool _showPen = true;
		
		/// <summary>
		/// True if the passes are infinite otherwise false, null if indeterminable
		/// </summary>
		public bool? IsInfinitePasses
		{
			get => GetMaskedProperty(_isInfinitePasses, GetType(), nameof(IsInfinitePasses));
			set
			{
				SetMaskedProperty(ref _isInfinitePasses, value, GetType(), nameof(IsInfinitePasses));
				RaisePropertyChanged(nameof(IsNumberedPasses));
			}
		}


		/// <summary>
		/// True if the passes are numbered otherwise false, null if indeterminable
		/// </summary>
		public bool? IsNumberedPasses
		{
			// Derived from IsInfinitePasses with no field of its own: null stays null, true reads
			// as false and false reads as true.
			get => IsInfinitePasses is { } isInfinitePasses ? !isInfinitePasses : null;
			set
			{
				// Only true writes through, by setting IsInfinitePasses to false; false and null
				// leave the stored value untouched and only raise the change.
				if (value is { } isNumbered && isNumbered)
					IsInfinitePasses = false;

				RaisePropertyChanged(nameof(IsNumberedPasses));
			}
		}

		/// <summary>
		/// Maps a user provided pen number to corresponding Jobelement and Pen
		/// </summary>
		public IDictionary<int, (JobElementHolder jobElementHolder, bool isOutlineChange, MarkerPen pen)> PenNumberResolutionMap
		{
			get => _penNumberResolutionMap;
			set
			{
				// A null map is stored without raising a change notification; any other map goes
				// through SetProperty.
				if (value == null) _penNumberResolutionMap = null;
				else
					SetProperty(ref _penNumberResolutionMap, value);
			}
		}
		
		public int? PenNumber
		{
			get => _penNumber;
			set
			{
				SetProperty(ref _penNumber, value);
				// The event fires on every set, changed or not, and a null pen number is reported
				// as DefaultPenNumber; for example, null with a default of 2 invokes the handlers
				// with 2.
				PenNumberChanged?.Invoke(value ?? DefaultPenNumber);
			}
		}

		public event Action<int> PenNumberChanged;
		
		/// <summary>
		/// The default pen number, used for newly added sequences.
		/// </summary>
		public int DefaultPenNumber
		{
			get => _defaultPenNumber;
			set => SetProperty(ref _defaultPenNumber, value);
		}

		public double? JobElementExecutions
		{
			// A null masked value reads as one execution.
			get => GetMaskedProperty(_jobElementExecutions, GetType(), nameof(JobElementExecutions)) ?? 1;
			set => SetMaskedProperty(ref _jobElementExecutions, value, GetType(), nameof(JobElementExecutions));
		}

		public MarkingMode? JobElementMarkingMode

		{
			get => GetMaskedProperty(_jobElementMarkingMode, GetType(), nameof(JobElementMarkingMode));
			set => SetMaskedProperty(ref _jobElementMarkingMode, value, GetType(), nameof(JobElementMarkingMode));
		}

		public bool? JobElementShouldMark
		{
			get => GetMaskedProperty(_jobElementShouldMark, GetType(), nameof(JobElementShouldMark));
			set => SetMaskedProperty(ref _jobElementShouldMark, value, GetType(), nameof(JobElementShouldMark));
		}

		
		public bool? IsAlternate
		{
			get => GetMaskedProperty(_isAlternate, GetType(), nameof(IsAlternate));
			set => SetMaskedProperty(ref _isAlternate, value, GetType(), nameof(IsAlternate));
		}

		public IterationLevel? JobElementIterationLevel
		{
			get => GetMaskedProperty(_jobElementIterationLevel, GetType(), nameof(JobElementIterationLevel));
			set => SetMaskedProperty(ref _jobElementIterationLevel, value, GetType(), nameof(JobElementIterationLevel));
		}

		public bool IsFillable
		{
			get => _isFillable;
			set => SetProperty(ref _isFillable, value);
		}

		public bool ShowPen
		{
			get => _showPen;
			set => SetProperty(ref _showPen, value);
		}

		public bool SupportIterationLevel
		{
			get => _supportIterationLevel;
			set => SetProperty(ref _supportIterationLevel, value);
		}

		public ObservableCollection<ScanControllerViewModel> AvailableScanControllers
		{
			get => _availableScanControllers;
			set
			{
				SetProperty(ref _availableScanControllers, value);
				// The value must not be null; the controller row is visible only when there are
				// two or more controllers.
				ScancontrollerVis = (value.Count > 1).ToVisibility();

				// With a mask, the MultipleValues flag on the ScancontrollerExpanded entry yields
				// null (indeterminate), and otherwise expansion follows whether any controller is
				// selected. Without a mask, expansion also needs at least two controllers. In both
				// cases the value is computed before the ScancontrollerExpanded setter may clear
				// selections.
				if (Mask != null)
				{
					var selectionFlag = Mask.PropertyMap[Mask.GetPropertyFullName(typeof(SharedMarkableJobElementSettingsView), nameof(ScancontrollerExpanded))];

					ScancontrollerExpanded = !selectionFlag.HasFlag(MultipleValuesFlag.MultipleValues) 
						? value.Any(x => x.IsSelected) 
						: null;
				}
				else
					ScancontrollerExpanded = value.Count > 1 && value.Any(x => x.IsSelected);

				// Selection tracking is wired only when a mask exists and the list is expanded.
				// The handler is removed from the field's items before it is added again, so
				// running this with the same items does not subscribe them twice.
				if (Mask != null && ScancontrollerExpanded is true)
				{
					foreach (var x in _availableScanControllers)
						x.PropertyChanged -= ScanControllerSelectionChanged;
					foreach (var x in value)
						x.PropertyChanged += ScanControllerSelectionChanged;
				}
			}
		}

		private void ScanControllerSelectionChanged(object sender, PropertyChangedEventArgs args)
		{
			// A user selection turns the AvailableScanControllers mask entry from multiple values
			// into a set value, and raising Mask lets its listeners see the new flags.
			if (args.PropertyName == nameof(ScanControllerViewModel.IsSelected))
			{
				// fake out the PropertyChange
				var flagName = Mask.GetPropertyFullName(typeof(SharedMarkableJobElementSettingsView),
					nameof(AvailableScanControllers));
				Mask.AddFlag(flagName, MultipleValuesFlag.DefaultValueSet);
				Mask.RemoveFlag(flagName, MultipleValuesFlag.MultipleValues);
				RaisePropertyChanged(nameof(Mask));
			}
		}


		public Visibility ScancontrollerVis
		{
			get => _scanControllerVis;
			set => SetProperty(ref _scanControllerVis, value);
		}

		public Visibility TransformationBoundingBoxVis
		{
			get => _transformationVis;
			set => SetProperty(ref _transformationVis, value);
		}

		/// <summary>
		/// These settings forward to TransformationView and keep no state in this class.
		/// </summary>
		public bool ShowTransformation
		{
			get => TransformationView.ShowTransformation;
			set => TransformationView.ShowTransformation = value;
		}

		public bool ShowBoundingBox
		{
			get => TransformationView.ShowBoundingBox;
			set => TransformationView.ShowBoundingBox = value;
		}

		public bool? ScancontrollerExpanded
		{
			get => _scancontrollerExpanded;
			set
			{
				// After the first assignment, every set clears all controller selections first, so
				// toggling the expander resets the selection; _availableScanControllers must be
				// non-null here.
				if (_hasAssignedAvailableScanControllers)
				{
					foreach (var vm in _availableScanControllers)
						vm.IsSelected = false;
				}

				// The value is stored under the AvailableScanControllers mask entry, not under
				// this property's name; the change events for this property and for Mask are
				// raised explicitly below.
				SetMaskedProperty(ref _scancontrollerExpanded, value, GetType(), nameof(AvailableScanControllers));

				_hasAssignedAvailableScanControllers = true;

				// Collapsing also clears all selections, which covers the first assignment, since
				// that one skips the clearing above.
				if (value is { } expanded && !expanded)
				{
					// De-select all ScanControllers
					foreach (var vm in _availableScanControllers)
						vm.IsSelected = false;
				}

				RaisePropertyChanged(nameof(ScancontrollerExpanded));

				// Update the mask property flags manually
				RaisePropertyChanged("Mask");
			}
		}

		public JobElementHolder JobElementHolder
		{
			get => TransformationView.JobElementHolder;
			set => TransformationView.JobElementHolder = value;
		}

		public ICommand DeleteSequenceCommand { get; }
		public ICommand AddSequenceCommand { get; }

		public bool LockTransformationRatio
		{
			get => TransformationView.IsScaleLocked;
			set => TransformationView.IsScaleLocked = value;
		}

		public string Warning { get; set; }

		public ObservableCollection<ExecutionSequenceViewModel> ExecutionSequences
		{
			get => _executionSequences;
			set
			{
				// Setting null clears the current collection in place, which raises a reset that
				// updates the mask, and then detaches the handler; the field must be non-null at
				// that point.
				if (value == null)
				{
					_executionSequences.Clear();
					_executionSequences.CollectionChanged -= OnExecutionSequencesChanged;
					_executionSequences = null;
				}
				else
				{
					SetProperty(ref _executionSequences, value);
					// Only items added after this point get the per-item property handler, because
					// subscription happens in OnExecutionSequencesChanged.
					_executionSequences.CollectionChanged += OnExecutionSequencesChanged;
				}
			}
		}

		public bool HasFilling
		{
			get => _hasFilling;
			set => SetProperty(ref _hasFilling, value);
		}

		public SharedMarkableJobElementSettingsView ()
		{
			// Commands and the initial visibility are set before InitializeComponent loads the
			// XAML that binds to them.
			DataContext = this;

			AddSequenceCommand = new DelegateCommand(OnAddSequence);
			DeleteSequenceCommand = new DelegateCommand<ExecutionSequenceViewModel>(OnDeleteSequence);
			TransformationBoundingBoxVis = Visibility.Visible;

			InitializeComponent();
		}

		private void OnDeleteSequence(ExecutionSequenceViewModel vm)
		{
			ExecutionSequences.Remove(vm);
			
			// Keeps at least one sequence: removing the last one adds a fresh sequence with the
			// default pen.
			if(ExecutionSequences.Count == 0)
				OnAddSequence();
		}

		private void OnAddSequence()
		{
			// New sequences take their outline pen from DefaultPenNumber, so it should be set
			// before the add command is used.
			ExecutionSequences.Add(new ExecutionSequenceViewModel()
										  {
											  OutlinePenNumber = DefaultPenNumber,
										  });
		}

		/// <summary>
		/// UpdateTransformations only refreshes the bounding box through TransformationView.
		/// </summary>
		public dmat4 GetModelMatrix() => TransformationView.GetModelMatrix();
		public void UpdateTransformations() => TransformationView.UpdateBoundBox();

		/// <summary>
		/// Refreshes the ExecutionSequences mask entry on any collection change and keeps the
		/// per-item property handlers in step with added and removed items.
		/// </summary>
		private void OnExecutionSequencesChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			// Update the mask values manually
			UpdateMask(GetType(), nameof(ExecutionSequences));

			if (e.NewItems != null)
			{
				foreach (ExecutionSequenceViewModel markableOutlineSettingsViewModel in e.NewItems)
				{
					markableOutlineSettingsViewModel.PropertyChanged += OnSequenceViewModelPropertyChanged;
				}
			}

			if (e.OldItems != null)
			{
				foreach (ExecutionSequenceViewModel markableOutlineSettingsViewModel in e.OldItems)
				{
					markableOutlineSettingsViewModel.PropertyChanged -= OnSequenceViewModelPropertyChanged;
				}
			}
		}

		/// <summary>
		/// Any property change inside a sequence, not only a pen number, refreshes the
		/// ExecutionSequences mask entry.
		/// </summary>
		private void OnSequenceViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Update the mask values manually
			UpdateMask(GetType(), nameof(ExecutionSequences));
		}
	}
}
