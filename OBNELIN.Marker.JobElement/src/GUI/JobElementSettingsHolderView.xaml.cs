/*
 * Exposes the tab contents of a job element's settings as bindable properties on a WPF control,
 * raising PropertyChanged on every set. It also raises the derived flags HasMarkerPenView and
 * ShowFillings whenever one of their inputs changes. ActiveTabIndex and PenNumber additionally
 * report real changes through Action events, so a host can react to tab switches and pen edits.
 * OnUpdatePenNumber feeds the pen number from the shared settings into PenNumber. Dispose drops
 * those event subscribers and then nulls the four view properties, so bindings let go of the
 * controls.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using OBNELIN.Marker.Common;

namespace OBNELIN.Marker.JobElement.GUI
{
    /// <summary>
    /// Holds the custom settings view of a job element in the first tab, and its pens, fillings
    /// and statistics in the next ones. The pen number edited in the shared settings selects the
    /// pen shown.
    /// </summary>
    public partial class JobElementSettingsHolderView : UserControl, INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// The view fields are only stored and raised; this control never builds or inspects the
        /// views it holds.
        /// </summary>
        private Control _settingsView;
        private Control _markerPenView;
        private Control _fillingsView;
        private ObservableCollection<Control> _statisticsViews;
        private int _activeTabIndex;
        private int _penNumber;
        private bool _enableStatistics;
        /// <summary>
        /// These start as true, so fillings can show and editing is allowed until the host sets
        /// otherwise.
        /// </summary>
        private bool _isFillable = true;
        private bool _hasUserEditJobsPermission = true;
        private bool _hasUserEditPermission = true;

        public event PropertyChangedEventHandler PropertyChanged;

        public event Action<int> ActiveTabIndexChanged;

        public event Action<int> PenNumberChanged;

        public Control SettingsView { get => _settingsView; set => Set(ref _settingsView, value); }

        public Control MarkerPenView
        {
            get => _markerPenView;
            set
            {
                Set(ref _markerPenView, value);
                // HasMarkerPenView is computed from the field, so bindings learn of it only
                // through this extra notification.
                Raise(nameof(HasMarkerPenView));
            }
        }

        public bool HasMarkerPenView => _markerPenView != null;

        public Control FillingsView
        {
            get => _fillingsView;
            set
            {
                Set(ref _fillingsView, value);
                Raise(nameof(ShowFillings));
            }
        }

        public bool IsFillable
        {
            get => _isFillable;
            set
            {
                Set(ref _isFillable, value);
                Raise(nameof(ShowFillings));
            }
        }

        /// <summary>
        /// Both inputs are needed; for example, IsFillable true with FillingsView null still gives
        /// false.
        /// </summary>
        public bool ShowFillings => _isFillable && _fillingsView != null;

        public ObservableCollection<Control> StatisticsViews { get => _statisticsViews; set => Set(ref _statisticsViews, value); }

        public bool EnableStatistics { get => _enableStatistics; set => Set(ref _enableStatistics, value); }

        public bool HasUserEditJobsPermission { get => _hasUserEditJobsPermission; set => Set(ref _hasUserEditJobsPermission, value); }

        public bool HasUserEditPermission { get => _hasUserEditPermission; set => Set(ref _hasUserEditPermission, value); }

        /// <summary>
        /// Keyed by pen number; this class only stores the map and never reads it.
        /// </summary>
        public IDictionary<int, (JobElementHolder jobElementHolder, bool isOutlineChange, MarkerPen pen)> PenNumberResolutionMap { get; set; }

        public int ActiveTabIndex
        {
            get => _activeTabIndex;
            set
            {
                // Set has no equality check, so this early return keeps ActiveTabIndexChanged from
                // firing when the index is set to its current value.
                if (_activeTabIndex == value) return;
                Set(ref _activeTabIndex, value);
                ActiveTabIndexChanged?.Invoke(value);
            }
        }

        public int PenNumber
        {
            get => _penNumber;
            set
            {
                // Same guard as for the tab index, so PenNumberChanged fires only on an actual
                // change, including one coming through OnUpdatePenNumber.
                if (_penNumber == value) return;
                Set(ref _penNumber, value);
                PenNumberChanged?.Invoke(value);
            }
        }

        public JobElementSettingsHolderView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The pen number changed in the shared settings of the element.
        /// </summary>
        public void OnUpdatePenNumber(int penNumber) => PenNumber = penNumber;

        /// <summary>
        /// Lets go of the views it shows, so they can be shown elsewhere.
        /// </summary>
        public void Dispose()
        {
            // The Action subscribers are cleared first; PropertyChanged stays, so bound listeners
            // still see the views below become null.
            ActiveTabIndexChanged = null;
            PenNumberChanged = null;
            SettingsView = null;
            MarkerPenView = null;
            FillingsView = null;
            StatisticsViews = null;
        }

        /// <summary>
        /// Always stores and raises, even for an equal value; CallerMemberName supplies the calling
        /// property's name.
        /// </summary>
        private void Set<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            storage = value;
            Raise(propertyName);
        }

        private void Raise(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
