/*
 * Bindable state of the enhanced-command settings view: the caller fills ScanHeads and Commands,
 * sets the selections, and reads them back after editing. The command type list is built once from
 * every EnhancedCommandType value, and GetHelpID supplies the help topic id for IHelpView.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using OBNELIN.Marker.Device.ScanHead;
using OBNELIN.Shared.GUI;

namespace OBNELIN.MarkerPlugin.JobElements
{
    /// <summary>
    /// Settings of the enhanced command: the scan head, the command type, the commands (axis and
    /// value) and the delay after them.
    /// </summary>
    public partial class SendEnhancedCommandAutomationSettingView : BaseBindableView, Marker.Common.GUI.IHelpView
    {
        private BaseScanHead _selectedScanHead;
        private EnhancedCommandType _selectedEnhancedCommandType;
        private int _delay;

        public SendEnhancedCommandAutomationSettingView()
        {
            InitializeComponent();
        }

        public ObservableCollection<BaseScanHead> ScanHeads { get; } = new ObservableCollection<BaseScanHead>();

        /// <summary>
        /// Enum.GetValues lists the members in value order, which matches their declaration order
        /// here; a member added to the enum shows up as a new choice.
        /// </summary>
        public IEnumerable<EnhancedCommandType> EnhancedCommandTypes { get; } = Enum.GetValues(typeof(EnhancedCommandType)).Cast<EnhancedCommandType>().ToList();

        public ObservableCollection<EnhancedCommandViewModel> Commands { get; } = new ObservableCollection<EnhancedCommandViewModel>();

        public BaseScanHead SelectedScanHead
        {
            get => _selectedScanHead;
            set => SetProperty(ref _selectedScanHead, value);
        }

        public EnhancedCommandType SelectedEnhancedCommandType
        {
            get => _selectedEnhancedCommandType;
            set => SetProperty(ref _selectedEnhancedCommandType, value);
        }

        public int Delay
        {
            get => _delay;
            set => SetProperty(ref _delay, value);
        }

        public string GetHelpID() => "nameddest_Chapter_Send-Enhanced-Command_Automation-Objects";
    }
}
