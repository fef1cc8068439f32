/*
 * Bindable state of the cluster copy settings view: one row view model per copy, holding its
 * offset, rotation, scale, enabled flag, optional bit mask and master flag, plus the view's
 * selected index, binning flag and port. Every setter goes through SetProperty, so bound controls
 * are notified only when a value actually changes; the view holds no logic of its own.
 */
using System.Collections.ObjectModel;
using GlmSharp;
using OBNELIN.Marker.Device.IOController;
using OBNELIN.Shared.GUI;
using Prism.Mvvm;

namespace OBNELIN.MarkerPlugin.JobElements
{
    /// <summary>
    /// Settings of the cluster copy: one row per copy with its transformation, the master copy
    /// and the binning port.
    /// </summary>
    public partial class ClusterCopySettingView : BaseBindableView
    {
        private int _selectedIndex;
        private bool _isBinning;
        private PortDefinition _selectedPort;

        public ClusterCopySettingView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Get-only and created with the view, so bindings keep one collection; callers fill or
        /// clear it rather than replace it.
        /// </summary>
        public ObservableCollection<TransformationWrapperViewModel> TransformationViewModels { get; } = new ObservableCollection<TransformationWrapperViewModel>();

        public int SelectedIndex { get => _selectedIndex; set => SetProperty(ref _selectedIndex, value); }
        public bool IsBinning { get => _isBinning; set => SetProperty(ref _isBinning, value); }
        public PortDefinition SelectedPort { get => _selectedPort; set => SetProperty(ref _selectedPort, value); }
    }

    /// <summary>
    /// One copy of a cluster copy in its settings.
    /// </summary>
    public class TransformationWrapperViewModel : BindableBase
    {
        private dvec3 _offset;
        private dvec3 _rotation;
        /// <summary>
        /// Scale starts at one on every axis so a new copy keeps its size, whereas the zero
        /// defaults of Offset and Rotation mean no change.
        /// </summary>
        private dvec3 _scale = new dvec3(1);
        private bool _isEnabled = true;
        private uint? _bitMask;
        private bool _isMaster;

        public dvec3 Offset { get => _offset; set => SetProperty(ref _offset, value); }
        public dvec3 Rotation { get => _rotation; set => SetProperty(ref _rotation, value); }
        public dvec3 Scale { get => _scale; set => SetProperty(ref _scale, value); }
        public bool IsEnabled { get => _isEnabled; set => SetProperty(ref _isEnabled, value); }
        public uint? BitMask { get => _bitMask; set => SetProperty(ref _bitMask, value); }
        public bool IsMaster { get => _isMaster; set => SetProperty(ref _isMaster, value); }
    }
}
