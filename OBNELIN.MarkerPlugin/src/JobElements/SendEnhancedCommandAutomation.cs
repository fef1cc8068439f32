using System;
using System.Collections.Generic;
using System.Linq;
using Controls = System.Windows.Controls;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.ScanHead;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;

namespace OBNELIN.MarkerPlugin.JobElements;

/// <summary>
/// Send enhanced commands to a scan head: each command is a value sent to one axis, through the
/// head's scan controller list.
/// </summary>
[PluginMetadata("Send enhanced command", "Send enhanced commands to a scan head.")]
public class SendEnhancedCommandAutomation : BaseScanControllerAutomationWithListJobElement, IScanHeadAutomation
{
	private BaseScanHead _scanHead;
	private int _delay;

	public BaseScanHead ScanHead
	{
		get => _scanHead;
		set => UpdateField(ref _scanHead, value);
	}

	public override bool CanRunOnScanController => true;

	public EnhancedCommandType SelectedEnhancedCommandType { get; set; }

	/// <summary>The commands in sending order: the single axis each goes to and its value.</summary>
	public IList<(Axes axes, uint value)> Commands { get; } = new List<(Axes axes, uint value)>();

	public int Delay
	{
		get => _delay;
		set => UpdateField(ref _delay, value);
	}

	public override void Initialize()
	{
	}

	protected override Guid Execute(JobElementHolder jobElementHolder)
	{
		return Guid.Empty;
	}

	/// <summary>
	/// A tuning goes through the head's own tuning command (axis to tuning index); every other
	/// type sends the given axes and values as they are, through the scan controller the head is
	/// assigned to.
	/// </summary>
	protected override Guid Execute(JobElementHolder jobElementHolder, IOPortCondition condition, Guid? parentListGuid)
	{
		switch (SelectedEnhancedCommandType)
		{
			case EnhancedCommandType.SetTuning:
				return ScanHead.SetTunings(Commands.ToDictionary(x => x.axes, x => x.value), Delay, condition, parentListGuid);

			default:
				return ScanHead.PrepareSendEnhancedDelegate(Commands, Delay, condition, parentListGuid);
		}
	}

	protected override Controls.Control DoShowUI(JobElementHolder jobElementHolder, string id)
	{
		var view = new SendEnhancedCommandAutomationSettingView
		{
			SelectedEnhancedCommandType = SelectedEnhancedCommandType,
			Delay = Delay
		};
		foreach (var scanHead in DeviceManager.Devices.OfType<BaseScanHead>())
			view.ScanHeads.Add(scanHead);
		view.SelectedScanHead = ScanHead;
		foreach (var (axes, value) in Commands)
			view.Commands.Add(new EnhancedCommandViewModel { Axes = axes, Value = value });

		return view;
	}

	/// <summary>
	/// The commands are rebuilt from the dialog each time.
	/// </summary>
	protected override void DoShowUICallback(JobElementHolder jobElementHolder, PluginSettingsView settingsView)
	{
		var view = (SendEnhancedCommandAutomationSettingView)settingsView.CustomSettingsView;

		ScanHead = view.SelectedScanHead;
		SelectedEnhancedCommandType = view.SelectedEnhancedCommandType;
		Delay = view.Delay;

		Commands.Clear();
		foreach (var command in view.Commands)
			Commands.Add((command.Axes, command.Value));
	}

	/// <summary>
	/// Clears the list before deserialization fills it, so values added during construction are not
	/// kept alongside the stored ones.
	/// </summary>
	[System.Runtime.Serialization.OnDeserializing]
	internal void OnDeserializingMethod(System.Runtime.Serialization.StreamingContext context)
	{
		Commands.Clear();
	}
}
