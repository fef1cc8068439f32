/*
 * WPF code-behind that serves as its own bindable model for choosing a scan controller and a
 * correction file index. Controllers, SelectedController and CorrectionFileIndex raise change
 * notifications through SetProperty. GetHelpID returns a fixed help destination name that
 * IHelpView uses to open the matching help section.
 */
using Prism.Commands;
using Prism.Ioc;
using Prism.Mvvm;
using OBNELIN.Marker.Common.GUI;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Shared.GUI;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace OBNELIN.Marker.JobElement.Plugin
{
    public partial class SetCorrectionFileIndexAutomationSettingsView : BaseBindableView, IHelpView
    {
        private ObservableCollection<BaseScanController> _controllers;
        private BaseScanController _selectedController;
        private int _correctionFileIndex;

        public ObservableCollection<BaseScanController> Controllers
        {
            get => _controllers;
            set => SetProperty(ref _controllers, value);
        }

        public BaseScanController SelectedController
        {
            get => _selectedController;
            set => SetProperty(ref _selectedController, value);
        }

        public int CorrectionFileIndex
        {
            get => _correctionFileIndex;
            set => SetProperty(ref _correctionFileIndex, value);
        }

        public SetCorrectionFileIndexAutomationSettingsView()
        {
            InitializeComponent();
        }

        public string GetHelpID()
        {
            return "nameddest_Chapter_Setting-the-correction-file-index";
        }
    }
}
