using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.GUI.Plugin.Events;
using OBNELIN.Marker.GUI.Plugin.Services;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace OBNELIN.Marker.GUI.Plugin.Views
{
    /// <summary>
    /// A pen set and a view model for each of its pens, with the commands of the pen set views.
    /// </summary>
    public class PenSetViewModel : BindableBase
    {
        private readonly IEventAggregator _eventAggregator;
        private readonly Func<MarkerPenViewModel> _markerPenViewModelFactory;
        private readonly PenClipboardService _penClipboardService;
        private readonly IDialogService _dialogService;
        private PenSet _penSet;
        private bool _isActive;
        private string _name;

        public PenSet PenSet { get => _penSet; private set => SetProperty(ref _penSet, value); }
        public string Name
        {
            get => _name;
            set { if (SetProperty(ref _name, value) && PenSet != null) PenSet.Name = value; }
        }
        public bool IsActive { get => _isActive; set => SetProperty(ref _isActive, value); }
        public ConfigurationLevel ConfigurationLevel { get; set; }
        public ObservableCollection<MarkerPenViewModel> MarkerPenViewModels { get; } = new ObservableCollection<MarkerPenViewModel>();

        public ICommand CopyPensCommand { get; }
        public ICommand PastePensCommand { get; }
        public ICommand DeleteCommand { get; }
        public ICommand SetAsActiveCommand { get; }
        public ICommand ReinitializeCommand { get; }

        public PenSetViewModel(IEventAggregator eventAggregator, Func<MarkerPenViewModel> markerPenViewModelFactory, PenClipboardService penClipboardService, IDialogService dialogService)
        {
            _dialogService = dialogService;
            _eventAggregator = eventAggregator;
            _markerPenViewModelFactory = markerPenViewModelFactory;
            _penClipboardService = penClipboardService;
            CopyPensCommand = new DelegateCommand(CopyPens);
            PastePensCommand = new DelegateCommand(PastePens);
            DeleteCommand = new DelegateCommand(() => _eventAggregator.GetEvent<PenSetViewModelDeleting>().Publish(this));
            SetAsActiveCommand = new DelegateCommand(() => _eventAggregator.GetEvent<PenSetViewModelAsActiveRequesting>().Publish(this));
            ReinitializeCommand = new DelegateCommand(() => _eventAggregator.GetEvent<PenSetViewModelReinitializing>().Publish(this));
        }

        /// <summary>Shows the given pen set: one view model per pen, in pen number order.</summary>
        public void Initialize(PenSet penSet)
        {
            PenSet = penSet;
            _name = penSet?.Name;
            RaisePropertyChanged(nameof(Name));
            MarkerPenViewModels.Clear();
            if (penSet == null) return;
            foreach (var penNumber in penSet.PenMap.Keys.OrderBy(x => x))
                GenerateMarkerPenViewModel(penSet.PenMap[penNumber], penNumber);
        }

        public MarkerPenViewModel GenerateMarkerPenViewModel(MarkerPen markerPen, int penNumber)
        {
            var markerPenViewModel = _markerPenViewModelFactory();
            markerPenViewModel.Initialize(markerPen, penNumber, this);
            // Kept in pen number order.
            var index = MarkerPenViewModels.TakeWhile(x => x.PenNumber < penNumber).Count();
            MarkerPenViewModels.Insert(index, markerPenViewModel);
            return markerPenViewModel;
        }

        private void CopyPens()
        {
            _penClipboardService.Copy(MarkerPenViewModels.Where(x => x.IsSelected).Select(x => new PenClipboardItem
            {
                SourcePenSet = PenSet,
                PenNumber = x.PenNumber,
                Pen = new MarkerPen().CopyFrom(x.MarkerPen),
                ResolvedPen = new MarkerPen().CopyFrom(x.ResolvedMarkerPen)
            }).ToList());
        }

        /// <summary>
        /// Pens whose numbers are free are added; pens whose numbers are taken go to the conflict dialog.
        /// </summary>
        private void PastePens()
        {
            if (!_penClipboardService.CanPaste || PenSet == null) return;
            var conflicts = new List<PenClipboardItem>();
            foreach (var item in _penClipboardService.Paste())
            {
                if (item.PenNumber == 0 || PenSet.PenMap.ContainsKey(item.PenNumber))
                {
                    conflicts.Add(item);
                    continue;
                }
                GenerateMarkerPenViewModel(PenSet.AddPen(item.PenNumber, new MarkerPen().CopyFrom(item.Pen)), item.PenNumber);
            }
            _eventAggregator.GetEvent<PenAddedEvent>().Publish(this);
            if (conflicts.Count > 0)
                _dialogService.ShowDialog("ShowPastePensConflictRequest", new DialogParameters
                {
                    { "ConflictPenClipboardItems", conflicts },
                    { "TargetPenSetViewModel", this }
                }, _ => { });
        }
    }

    /// <summary>
    /// One pen of a pen set: its own values and the values it resolves to through the set's default pen.
    /// </summary>
    public class MarkerPenViewModel : BindableBase
    {
        private MarkerPen _markerPen;
        private MarkerPen _resolvedMarkerPen;
        private MarkerPen _dirtyStatusMaskingPen;
        private int _penNumber;
        private bool _isSelected;
        private bool _hasUserPermission = true;
        private BaseScanController _scanControllerToUse;

        public MarkerPen MarkerPen { get => _markerPen; set => SetProperty(ref _markerPen, value); }
        /// <summary>The values the pen takes effect with (its unset values filled from above).</summary>
        public MarkerPen ResolvedMarkerPen { get => _resolvedMarkerPen; set => SetProperty(ref _resolvedMarkerPen, value); }
        /// <summary>Marks the values changed in the editor.</summary>
        public MarkerPen DirtyStatusMaskingPen { get => _dirtyStatusMaskingPen; set => SetProperty(ref _dirtyStatusMaskingPen, value); }
        public int PenNumber { get => _penNumber; set => SetProperty(ref _penNumber, value); }
        public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }
        public bool HasUserPermission { get => _hasUserPermission; set => SetProperty(ref _hasUserPermission, value); }
        /// <summary>The scan controller whose laser limits the pen editor applies.</summary>
        public BaseScanController ScanControllerToUse { get => _scanControllerToUse; set => SetProperty(ref _scanControllerToUse, value); }
        /// <summary>Which groups of pen values the editor shows.</summary>
        public PenPropertyConfig Visibilities { get; } = new PenPropertyConfig();
        public PenSetViewModel PenSetViewModel { get; private set; }
        /// <summary>Whether this is an editing copy of a pen of a pen set, not the pen set's own view model.</summary>
        public bool IsCloned { get; set; }
        /// <summary>Whether the pen is edited inside another dialog (a job element's settings).</summary>
        public bool IsInDialog { get; set; }

        public void Initialize(MarkerPen markerPen, int penNumber, PenSetViewModel penSetViewModel)
        {
            PenSetViewModel = penSetViewModel;
            PenNumber = penNumber;
            MarkerPen = markerPen;
            Resolve();
            DirtyStatusMaskingPen = new MarkerPen();
        }

        // The pen's values, with the unset ones taken from the set's default pen.
        private void Resolve() => ResolvedMarkerPen = MarkerPen == null ? null
            : new MarkerPen().CopyFrom(MarkerPen).InheritValuesFrom(PenSetViewModel?.PenSet?.DefaultPen ?? new MarkerPen());

        /// <summary>Takes all values of the given pen.</summary>
        public void ReplaceWith(MarkerPen pen)
        {
            MarkerPen.CopyFrom(pen);
            RaisePropertyChanged(nameof(MarkerPen));
            Resolve();
        }

        /// <summary>Takes the values the given pen sets and keeps the rest.</summary>
        public void MergeFrom(MarkerPen pen)
        {
            MarkerPen.CopyFrom(new MarkerPen().CopyFrom(pen).InheritValuesFrom(MarkerPen));
            RaisePropertyChanged(nameof(MarkerPen));
            Resolve();
        }
    }
}
