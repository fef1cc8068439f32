/*
 * Code-behind of the settings dialog for the scan controller command element, using itself as data
 * context. Setting the command type calls the injected factory to build the matching command view
 * model, which the bindings then pick up through property change notification. The factory must be
 * in place before the command type is first set.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using OBNELIN.Marker.Device.ScanController;

namespace OBNELIN.MarkerPlugin.JobElements;

/// <summary>
/// Interaction logic for SendScanControllerCommandAutomationSettingView.xaml
/// </summary>
public partial class SendScanControllerCommandAutomationSettingView : Shared.GUI.BaseBindableView, Marker.Common.GUI.IHelpView
{
	private ScanControllerCommandType _selectedScanControllerCommandType;
	private BaseScanControllerCommandViewModel _baseScanControllerCommandViewModel;

	public ScanControllerCommandType SelectedScanControllerCommandType
	{
		get => _selectedScanControllerCommandType;
		set
		{
			SetProperty(ref _selectedScanControllerCommandType, value);
			// The factory runs even when the value is unchanged, so every assignment gets a fresh
			// view model; ViewModelFactory must be assigned before this setter runs, which is why
			// DoShowUI lists it first in its initializer.
			BaseScanControllerCommandViewModel = ViewModelFactory(SelectedScanControllerCommandType);
		}
	}

	public IList<uint> CommandParameters
	{
		get;
		set;
	} = new List<uint> { 0, 0, 0 };

	public Func<ScanControllerCommandType, BaseScanControllerCommandViewModel> ViewModelFactory
	{
		get;
		init;
	}

	public BaseScanControllerCommandViewModel BaseScanControllerCommandViewModel
	{
		get => _baseScanControllerCommandViewModel;
		// Private setter: only the command type setter replaces the view model.
		private set => SetProperty(ref _baseScanControllerCommandViewModel, value);
	}
	public SendScanControllerCommandAutomationSettingView()
	{
		// Binding to itself lets the XAML reach these properties directly.
		DataContext = this;
		// in order to allow short enum names in converters
		QuickConverter.EquationTokenizer.AddNamespace(typeof(ScanControllerCommandType));

		InitializeComponent();
	}


	public string GetHelpID() => "nameddest_Chapter_Send-Enhanced-Command_Automation-Objects";

}
