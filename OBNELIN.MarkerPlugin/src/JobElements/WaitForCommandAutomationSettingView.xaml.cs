/*
 * Code-behind of the wait-for-command settings dialog, using itself as data context. Its
 * properties carry the chosen SPICE3 controller, timeout and signal name between the job element
 * and the bindings, and the job element fills Controllers before showing it.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using OBNELIN.Marker.Common.GUI;
using OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3;

namespace OBNELIN.MarkerPlugin.JobElements;

/// <summary>
/// Interaction logic for WaitForCommandAutomationSettingView.xaml
/// </summary>
public partial class WaitForCommandAutomationSettingView : Shared.GUI.BaseBindableView, IHelpView
{
    private SPICE3Device _selectedController;
    /// <summary>
    /// Held as a double for the input control; the job element truncates it to int when reading it
    /// back.
    /// </summary>
    private double _timeout;
    private string _commandValue;

    public SPICE3Device SelectedController
    {
        get => _selectedController;
        set => SetProperty(ref _selectedController, value);
    }

	public double Timeout
    {
        get => _timeout;
        set => SetProperty(ref _timeout, value);
    }

    public string CommandValue
    {
	    get => _commandValue;
	    set => SetProperty(ref _commandValue, value);
    }

	/// <summary>
	/// An ObservableCollection, so bindings see devices added after construction.
	/// </summary>
	public ObservableCollection<SPICE3Device> Controllers { get; set; } = new();

    public WaitForCommandAutomationSettingView()
    {
        DataContext = this;
        InitializeComponent();
    }

    public string GetHelpID() => "nameddest_Chapter_Wait-for-Command-Start";
}
