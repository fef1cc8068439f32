/*
 * Job element that queues one command on a chosen scan controller, where the only command type
 * handled is set-trace-label. The command type and its numeric parameters are stored on the
 * element. The settings view gets a factory that builds a dialog view model from those stored
 * parameters. When the dialog closes, the callback reads the chosen type and the edited label back
 * into the element. Only the overload taking a parent list Guid sends anything; the plain overload
 * returns an empty Guid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Controls = System.Windows.Controls;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;

namespace OBNELIN.MarkerPlugin.JobElements;

/// <summary>
/// Send an scan controller command.
/// </summary>
[PluginMetadata("Send scan controller command", "Send an command to a scan controller.")]
public class SendScanControllerCommandAutomation : BaseScanControllerAutomationWithListJobElement, IScanControllerAutomation
{
	private BaseScanController _controller;

	public BaseScanController Controller
	{
		get => _controller;
		set => UpdateField(ref _controller, value);
	}

	public override bool CanRunOnScanController => true;

	public ScanControllerCommandType SelectedScanControllerCommandType { get; set; }

	public IList<double> CommandParameters { get; } = new List<double>();

	public override void Initialize()
	{
	}
	protected override Guid Execute(JobElementHolder jobElementHolder)
	{
		return Guid.Empty;
	}

	/// <summary>
	/// Any command type other than SetTraceLabel throws ArgumentOutOfRangeException, and an empty
	/// parameter list throws ApplicationException before the controller is touched.
	/// </summary>
	protected override Guid Execute(JobElementHolder jobElementHolder, IOPortCondition condition, Guid? parentListGuid)
	{
		switch (SelectedScanControllerCommandType)
		{
			case ScanControllerCommandType.SetTraceLabel:
				if (!CommandParameters.Any())
					throw new ApplicationException("Invalid parameter to set trace label. " +
												   "Please provide a valid value in the scan controller command dialog.");
				// The first parameter is the label and any further entries are ignored; the value
				// is placed into the metafile command's data collection.
				var label = CommandParameters[0];
				var metafileCommand = new SetDataMetafileCommand { Code = SetDataMetafileCommandCode.SetLabel, Data = { label }, };

				// The Guid returned by the controller for the prepared command becomes this
				// element's result.
				return Controller.PrepareSetDataCommand(metafileCommand, 0, null, parentListGuid);

			default:
				throw new ArgumentOutOfRangeException();
		}
	}

	protected override Controls.Control DoShowUI(JobElementHolder jobElementHolder, string id)
	{
		var view = new SendScanControllerCommandAutomationSettingView
		{
			ViewModelFactory = CreateScanControllerCommandViewModel,
			SelectedScanControllerCommandType = SelectedScanControllerCommandType
		};

		return view;
	}

	private BaseScanControllerCommandViewModel CreateScanControllerCommandViewModel(ScanControllerCommandType commandType)
	{
		switch (commandType)
		{
			case ScanControllerCommandType.SetTraceLabel:
				// The cast truncates the stored double, so 3.7 shows as 3; with no parameters the
				// label stays null and the dialog starts empty.
				return new SetTraceLabelViewModel
				{
					Label = CommandParameters.Any() ? (uint)CommandParameters[0] : null
				};

			default:
				throw new ArgumentOutOfRangeException(nameof(commandType));
		}

	}

	protected override void DoShowUICallback(JobElementHolder jobElementHolder, PluginSettingsView settingsView)
	{
		// A direct cast, so a custom view of any other type throws InvalidCastException here.
		var view = (SendScanControllerCommandAutomationSettingView)settingsView.CustomSettingsView;

		SelectedScanControllerCommandType = view.SelectedScanControllerCommandType;

		// Parameters are rebuilt from scratch, so a dialog closed with no label leaves the list
		// empty, which Execute then rejects.
		CommandParameters.Clear();
		if (view.BaseScanControllerCommandViewModel is SetTraceLabelViewModel vm && vm.Label != null)
			CommandParameters.Add(vm.Label.Value);
	}

	/// <summary>
	/// Empties the list when deserialization starts, so the element's parameters come only from the
	/// stored data.
	/// </summary>
	[System.Runtime.Serialization.OnDeserializing]
	internal void OnDeserializingMethod(System.Runtime.Serialization.StreamingContext context)
	{
		CommandParameters.Clear();
	}

}
