/*
 * Code-behind for a WPF dialog that discovers illumination controllers, connects to one and edits
 * its channel settings through the BasePluginIlluminationController found in the DataContext.
 * Choosing a channel copies its ChannelConfigurationData entry from ChannelDataList into bound
 * properties. Each setter writes the edited value back into that entry and, for hardware settings,
 * sends it with SetControllerValue, passing IsUploadBlocked along. Setters trigger one another:
 * the mode changes the brightness and retrigger limits, and the rating kind changes the rating
 * range. ShowChannelData therefore has to assign the properties in a fixed order.
 */
using Prism.Regions;
using OBNELIN.Marker.Common.GUI;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.IlluminationControllersPlugin.Base;
using OBNELIN.Shared.GUI;
using OBNELIN.Shared.GUI.Dialog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace OBNELIN.Marker.IlluminationControllersPlugin;

public partial class IlluminationControllerSettingView : BaseBindableView, IHelpView
{
	/// <summary>
	/// These register names go to SetControllerValue as its second argument and select which
	/// controller setting a value is written to.
	/// </summary>
	internal static string RegisterBrightness => ca.cq.B();

	internal static string RegisterBrightness2 => ca.cq.b();

	internal static string RegisterChannelMode => ca.cq.C();

	internal static string RegisterChannelTriggerInput => ca.cq.c();

	internal static string RegisterChannelRetrigger => ca.cq.D();

	internal static string RegisterChannelCurrentRating => ca.cq.d();

	internal static string RegisterChannelVoltageRating => ca.cq.E();

	internal static string RegisterPulseDelay => ca.cq.e();

	internal static string RegisterPulseWidth => ca.cq.F();

	private readonly ChannelConfigurationData _channelSettings = new ChannelConfigurationData();

	private bool _isVoltageRating;

	private ObservableCollection<IIlluminationController> _controllers;

	private IIlluminationController _selectedController;

	private IIlluminationController _connectedController;

	private bool _isAutoConnect;

	private List<ChannelConfigurationData> _channelDataList;

	private bool _isUploadBlocked;

	private ObservableCollection<ChannelVisibility> _channelVisibilities;

	private int _channelIndex;

	private string _channelName;

	private bool _isUsed;

	private int _channelModeIndex;

	private bool _isChannelTriggerInputEnabled;

	private int _channelTriggerInputIndex;

	private double _brightnessMaximum;

	private double _brightnessIntervall = 1.0;

	private double _brightness;

	private bool _isBrightness2Enabled;

	private double _brightness2;

	private double _tickFrequency;

	private double _pulseDelay;

	private double _pulseWidth;

	private double _channelRetriggerMinimum;

	private double _channelRetrigger;

	private double _lightingRatingMinimum;

	private double _lightingRatingMaximum;

	private double _lightingRatingIntervall = 1.0;

	private double _lightingRating;

	/// <summary>
	/// Is true only while ShowChannelData assigns IsVoltageRating. While it is set, the
	/// rating-limit setters change _lightingRating directly. Otherwise they clamp through
	/// LightingRating, which writes into the current ChannelDataList entry and sends the clamped
	/// value to the controller.
	/// </summary>
	private bool _isVoltageRatingRb;

	private string _channelStatus;

	private string _dissipation;

	private string _measuredCurrent;

	private string _safePowerVoltage;

	private string _lightingVoltage;

	private string _expectedVoltage;

	private string _voltageDrop;

	private string _dutyCycle;

	private string _triggerCount;

	private IIlluminationController _activeController;

	private ControllerData _controllerData;

	private Visibility _eventsVisibility = Visibility.Collapsed;

	private string _lastMessage;

	private bool _isConnected;

	private string _controllerID;

	private string _serialNumber;

	/// <summary>
	/// Checks the connected controller's address, while WebInterfaceButton_Click builds its target
	/// from SelectedController.
	/// </summary>
	public bool HasWebInterface => !string.IsNullOrEmpty(_connectedController?.IPAddress);

	public bool IsConnectButtonEnabled => SelectedController != null;

	public bool IsAutoConnect
	{
		get
		{
			return _isAutoConnect;
		}
		set
		{
			SetProperty(ref _isAutoConnect, value, ca.cq.J());
		}
	}

	/// <summary>
	/// Replacing the list raises no notification. The channel rows and fields only follow a new
	/// list when UpdateChannelVisibilities or ShowChannelData runs again.
	/// </summary>
	public List<ChannelConfigurationData> ChannelDataList
	{
		get
		{
			return _channelDataList;
		}
		set
		{
			_channelDataList = value;
		}
	}

	/// <summary>
	/// Every SetControllerValue call in this class passes this flag. ShowChannelData keeps it true
	/// while it copies a stored channel into the properties.
	/// </summary>
	public bool IsUploadBlocked
	{
		get
		{
			return _isUploadBlocked;
		}
		set
		{
			_isUploadBlocked = value;
		}
	}

	public ObservableCollection<ChannelVisibility> ChannelVisibilities
	{
		get
		{
			return _channelVisibilities;
		}
		set
		{
			SetProperty(ref _channelVisibilities, value, ca.cq.j());
		}
	}

	public int ChannelIndex
	{
		get
		{
			return _channelIndex;
		}
		set
		{
			// The result of SetProperty is ignored, so even an unchanged index reloads the channel
			// and queries its status. The index must be below ChannelDataList.Count whenever the
			// list is non-empty.
			SetProperty(ref _channelIndex, value, ca.cq.h());
			ShowChannelData(_channelIndex);
			// Calling the button handler with null arguments reuses its download logic. This
			// dereferences Controller, so the DataContext must already be a
			// BasePluginIlluminationController.
			ChannelStatusUpdateButton_Click(null, null);
		}
	}

	public string ChannelName
	{
		get
		{
			return _channelName;
		}
		set
		{
			SetProperty(ref _channelName, value, ca.cq.K());
			// The name and the IsUsed flag are only stored in the list entry and are never sent to
			// the controller.
			ChannelDataList[ChannelIndex].Name = _channelName;
		}
	}

	public bool IsUsed
	{
		get
		{
			return _isUsed;
		}
		set
		{
			SetProperty(ref _isUsed, value, ca.cq.k());
			ChannelDataList[ChannelIndex].IsConnected = _isUsed;
		}
	}

	public int ChannelModeIndex
	{
		get
		{
			return _channelModeIndex;
		}
		set
		{
			// The index is cast straight to ObnelinChannelMode, so the order of the combo box
			// items must match the enum order.
			SetProperty(ref _channelModeIndex, value, ca.cq.L());
			ChannelConfigurationData channelConfigurationData = ChannelDataList[ChannelIndex];
			channelConfigurationData.ChannelMode = CurrentChannelMode;
			// Sends the raw index, not the enum name.
			Controller.SetControllerValue(ChannelIndex, RegisterChannelMode, value, IsUploadBlocked);
			// Pulse and Switched allow 0 to 999 in steps of 10. In these modes the retrigger may
			// not be shorter than delay plus width. For example, a delay of 20, a width of 100 and
			// a retrigger of 50 give a minimum of 120, and the retrigger is raised to 120.
			if (channelConfigurationData.ChannelMode == ChannelConfigurationData.ObnelinChannelMode.Pulse || channelConfigurationData.ChannelMode == ChannelConfigurationData.ObnelinChannelMode.Switched)
			{
				BrightnessMaximum = 999.0;
				BrightnessIntervall = 10.0;
				ChannelRetriggerMinimum = PulseDelay + PulseWidth;
				ChannelRetrigger = Math.Max(ChannelRetriggerMinimum, ChannelRetrigger);
				TickFrequency = 50.0;
			}
			else
			{
				// The other modes allow 0 to 100 in steps of 1. Lowering the maximum clamps
				// Brightness, so a brightness of 500 carried over from Pulse becomes 100 and is
				// sent.
				BrightnessMaximum = 100.0;
				BrightnessIntervall = 1.0;
				ChannelRetriggerMinimum = 0.0;
				TickFrequency = 10.0;
			}
			// Brightness2 is enabled only in Selected mode, and the trigger input in every mode
			// except Direct.
			IsBrightness2Enabled = channelConfigurationData.ChannelMode == ChannelConfigurationData.ObnelinChannelMode.Selected;
			IsChannelTriggerInputEnabled = channelConfigurationData.ChannelMode != ChannelConfigurationData.ObnelinChannelMode.Direct;
		}
	}

	/// <summary>
	/// The cast does not check the range, so an index outside the enum yields an unnamed enum
	/// value.
	/// </summary>
	private ChannelConfigurationData.ObnelinChannelMode CurrentChannelMode => (ChannelConfigurationData.ObnelinChannelMode)_channelModeIndex;

	public bool IsChannelTriggerInputEnabled
	{
		get
		{
			return _isChannelTriggerInputEnabled;
		}
		set
		{
			SetProperty(ref _isChannelTriggerInputEnabled, value, ca.cq.l());
		}
	}

	public int ChannelTriggerInputIndex
	{
		get
		{
			return _channelTriggerInputIndex;
		}
		set
		{
			SetProperty(ref _channelTriggerInputIndex, value, ca.cq.M());
			ChannelDataList[ChannelIndex].ChannelTriggerInput = _channelTriggerInputIndex;
			Controller.SetControllerValue(ChannelIndex, RegisterChannelTriggerInput, value, IsUploadBlocked);
		}
	}

	public double BrightnessMaximum
	{
		get
		{
			return _brightnessMaximum;
		}
		set
		{
			SetProperty(ref _brightnessMaximum, value, ca.cq.m());
			// The clamp goes through the Brightness setter, so the clamped value is also stored
			// and sent to the controller.
			if (Brightness > _brightnessMaximum)
			{
				Brightness = _brightnessMaximum;
			}
			ChannelDataList[ChannelIndex].BrightnessMaximum = _brightnessMaximum;
		}
	}

	public double BrightnessIntervall
	{
		get
		{
			return _brightnessIntervall;
		}
		set
		{
			SetProperty(ref _brightnessIntervall, value, ca.cq.N());
			ChannelDataList[ChannelIndex].BrightnessIntervall = _brightnessIntervall;
		}
	}

	public double Brightness
	{
		get
		{
			return _brightness;
		}
		set
		{
			SetProperty(ref _brightness, value, ca.cq.B());
			ChannelDataList[ChannelIndex].Brightness = _brightness;
			Controller.SetControllerValue(ChannelIndex, RegisterBrightness, value, IsUploadBlocked);
		}
	}

	public bool IsBrightness2Enabled
	{
		get
		{
			return _isBrightness2Enabled;
		}
		set
		{
			SetProperty(ref _isBrightness2Enabled, value, ca.cq.n());
		}
	}

	public double Brightness2
	{
		get
		{
			return _brightness2;
		}
		set
		{
			SetProperty(ref _brightness2, value, ca.cq.b());
			ChannelDataList[ChannelIndex].Brightness2 = _brightness2;
			Controller.SetControllerValue(ChannelIndex, RegisterBrightness2, value, IsUploadBlocked);
		}
	}

	public double TickFrequency
	{
		get
		{
			return _tickFrequency;
		}
		set
		{
			SetProperty(ref _tickFrequency, value, ca.cq.O());
		}
	}

	public double PulseDelay
	{
		get
		{
			return _pulseDelay;
		}
		set
		{
			SetProperty(ref _pulseDelay, value, ca.cq.e());
			ChannelDataList[ChannelIndex].PulseDelay = _pulseDelay;
			// PulseDelay and ChannelRetrigger are the only setters here that pass sendTrigger:
			// true.
			Controller.SetControllerValue(ChannelIndex, RegisterPulseDelay, value, IsUploadBlocked, sendTrigger: true);
			// In Pulse or Switched mode, a larger minimum can raise ChannelRetrigger, which sends
			// a second value to the controller.
			ChannelRetriggerMinimum = PulseDelay + PulseWidth;
		}
	}

	public double PulseWidth
	{
		get
		{
			return _pulseWidth;
		}
		set
		{
			// Unlike the other setters, this one stops early on an equal value. When a stored
			// channel is reloaded with the same width, nothing is sent and the retrigger minimum
			// is not recomputed here.
			if (_pulseWidth == value)
			{
				return;
			}
			SetProperty(ref _pulseWidth, value, ca.cq.F());
			ChannelDataList[ChannelIndex].PulseWidth = _pulseWidth;
			Controller.SetControllerValue(ChannelIndex, RegisterPulseWidth, value, IsUploadBlocked);
			ChannelRetriggerMinimum = PulseDelay + PulseWidth;
		}
	}

	public double ChannelRetriggerMinimum
	{
		get
		{
			return _channelRetriggerMinimum;
		}
		set
		{
			SetProperty(ref _channelRetriggerMinimum, value, ca.cq.o());
			// Raises the retrigger only upward and only in Pulse or Switched mode. In the other
			// modes the minimum is stored but not enforced.
			if ((CurrentChannelMode == ChannelConfigurationData.ObnelinChannelMode.Pulse || CurrentChannelMode == ChannelConfigurationData.ObnelinChannelMode.Switched) && ChannelRetrigger < _channelRetriggerMinimum)
			{
				ChannelRetrigger = _channelRetriggerMinimum;
			}
			// The floor at 0 is applied after both the notification and the comparison. A computed
			// minimum of -5 is compared as -5 and then stored as 0.
			_channelRetriggerMinimum = Math.Max(0.0, _channelRetriggerMinimum);
		}
	}

	public double ChannelRetrigger
	{
		get
		{
			return _channelRetrigger;
		}
		set
		{
			SetProperty(ref _channelRetrigger, value, ca.cq.D());
			ChannelDataList[ChannelIndex].ChannelRetrigger = _channelRetrigger;
			Controller.SetControllerValue(ChannelIndex, RegisterChannelRetrigger, value, IsUploadBlocked, sendTrigger: true);
		}
	}

	public double LightingRatingMinimum
	{
		get
		{
			return _lightingRatingMinimum;
		}
		set
		{
			SetProperty(ref _lightingRatingMinimum, value, ca.cq.P());
			// Outside ShowChannelData, the rating is clamped through its setter, so the clamped
			// value is stored and sent.
			if (LightingRating < _lightingRatingMinimum)
			{
				// While a channel is loading, sets the field directly, so no notification is raised
				// and nothing is sent to the controller.
				if (_isVoltageRatingRb)
				{
					_lightingRating = _lightingRatingMinimum;
				}
				else
				{
					LightingRating = _lightingRatingMinimum;
				}
			}
		}
	}

	public double LightingRatingMaximum
	{
		get
		{
			return _lightingRatingMaximum;
		}
		set
		{
			SetProperty(ref _lightingRatingMaximum, value, ca.cq.p());
			// Uses the same split as the minimum setter: silent during a load, otherwise stored
			// and sent.
			if (LightingRating > _lightingRatingMaximum)
			{
				if (_isVoltageRatingRb)
				{
					_lightingRating = _lightingRatingMaximum;
				}
				else
				{
					LightingRating = _lightingRatingMaximum;
				}
			}
		}
	}

	public double LightingRatingIntervall
	{
		get
		{
			return _lightingRatingIntervall;
		}
		set
		{
			SetProperty(ref _lightingRatingIntervall, value, ca.cq.Q());
		}
	}

	public double LightingRating
	{
		get
		{
			return _lightingRating;
		}
		set
		{
			// Keeps only one rating per channel. For example, with IsVoltageRating true and a
			// value of 24, the voltage rating is 24 and the current rating is 0.
			SetProperty(ref _lightingRating, value, ca.cq.q());
			ChannelConfigurationData channelConfigurationData = ChannelDataList[ChannelIndex];
			// ShowChannelData later infers the kind from a non-zero voltage rating. A voltage
			// rating of exactly 0 therefore reloads as a current rating.
			if (IsVoltageRating)
			{
				channelConfigurationData.ChannelVoltageRating = _lightingRating;
				channelConfigurationData.ChannelCurrentRating = 0.0;
			}
			else
			{
				channelConfigurationData.ChannelCurrentRating = _lightingRating;
				channelConfigurationData.ChannelVoltageRating = 0.0;
			}
			// Both registers are sent every time, and the unused one is sent as 0.
			Controller.SetControllerValue(ChannelIndex, RegisterChannelVoltageRating, channelConfigurationData.ChannelVoltageRating, IsUploadBlocked);
			Controller.SetControllerValue(ChannelIndex, RegisterChannelCurrentRating, channelConfigurationData.ChannelCurrentRating, IsUploadBlocked);
		}
	}

	public bool IsVoltageRating
	{
		get
		{
			return _isVoltageRating;
		}
		set
		{
			SetProperty(ref _isVoltageRating, value, ca.cq.R());
			// Voltage ranges from 12 to 36 in steps of 0.1, and current from 0 to 3 in steps of
			// 0.01. The minimum is set first, so switching from a current of 2 to voltage clamps
			// the rating to 12. Switching from a voltage of 24 to current clamps it to 3 when the
			// maximum is set.
			LightingRatingMinimum = _isVoltageRating ? 12 : 0;
			LightingRatingMaximum = _isVoltageRating ? 36 : 3;
			LightingRatingIntervall = (_isVoltageRating ? 0.1f : 0.01f);
			// During a load the rating is assigned afterwards from the stored data, so no clamp is
			// applied here.
			if (_isVoltageRatingRb)
			{
				return;
			}
			// These checks repeat the clamps that the limit setters already made outside a load.
			if (LightingRating < LightingRatingMinimum)
			{
				LightingRating = LightingRatingMinimum;
			}
			if (LightingRating > LightingRatingMaximum)
			{
				LightingRating = LightingRatingMaximum;
			}
		}
	}

	public string ChannelStatus
	{
		get
		{
			return _channelStatus;
		}
		set
		{
			SetProperty(ref _channelStatus, value, ca.cq.r());
		}
	}

	public string Dissipation
	{
		get
		{
			return _dissipation;
		}
		set
		{
			SetProperty(ref _dissipation, value, ca.cq.S());
		}
	}

	public string MeasuredCurrent
	{
		get
		{
			return _measuredCurrent;
		}
		set
		{
			SetProperty(ref _measuredCurrent, value, ca.cq.s());
		}
	}

	public string SafePowerVoltage
	{
		get
		{
			return _safePowerVoltage;
		}
		set
		{
			SetProperty(ref _safePowerVoltage, value, ca.cq.T());
		}
	}

	public string LightingVoltage
	{
		get
		{
			return _lightingVoltage;
		}
		set
		{
			SetProperty(ref _lightingVoltage, value, ca.cq.t());
		}
	}

	public string ExpectedVoltage
	{
		get
		{
			return _expectedVoltage;
		}
		set
		{
			SetProperty(ref _expectedVoltage, value, ca.cq.U());
		}
	}

	public string VoltageDrop
	{
		get
		{
			return _voltageDrop;
		}
		set
		{
			SetProperty(ref _voltageDrop, value, ca.cq.u());
		}
	}

	public string DutyCycle
	{
		get
		{
			return _dutyCycle;
		}
		set
		{
			SetProperty(ref _dutyCycle, value, ca.cq.V());
		}
	}

	public string TriggerCount
	{
		get
		{
			return _triggerCount;
		}
		set
		{
			SetProperty(ref _triggerCount, value, ca.cq.v());
		}
	}

	public IIlluminationController ActiveController
	{
		get
		{
			return _activeController;
		}
		set
		{
			SetProperty(ref _activeController, value, ca.cq.W());
		}
	}

	public ControllerData ControllerData
	{
		get
		{
			return _controllerData;
		}
		set
		{
			SetProperty(ref _controllerData, value, ca.cq.w());
			// Raises two further notifications so that bindings that depend on the controller data
			// refresh.
			RaisePropertyChanged(ca.cq.X());
			RaisePropertyChanged(ca.cq.x());
		}
	}

	/// <summary>
	/// Returns 0 while nothing is selected.
	/// </summary>
	public int Channels
	{
		get
		{
			if (SelectedController != null)
			{
				return SelectedController.ChannelCount;
			}
			return 0;
		}
	}

	public string LastCommand
	{
		get
		{
			if (SelectedController != null)
			{
				// Shows only the text before the first line feed. With nothing selected, a fixed
				// fallback string is shown.
				return StripLastline(SelectedController.LastCommand);
			}
			return ca.cq.Y();
		}
	}

	public string LastResponse
	{
		get
		{
			if (SelectedController != null)
			{
				return StripLastline(SelectedController.LastResponse);
			}
			return ca.cq.Y();
		}
	}

	public string ControllerStatusWrapper
	{
		get
		{
			if (SelectedController != null)
			{
				return SelectedController.Status.ToString();
			}
			return ca.cq.y();
		}
	}

	public Visibility EventsVisibility
	{
		get
		{
			return _eventsVisibility;
		}
		set
		{
			SetProperty(ref _eventsVisibility, value, ca.cq.Z());
		}
	}

	public string LastMessage
	{
		get
		{
			return _lastMessage;
		}
		set
		{
			SetProperty(ref _lastMessage, value, ca.cq.z());
		}
	}

	public bool IsConnected
	{
		get
		{
			return _isConnected;
		}
		set
		{
			SetProperty(ref _isConnected, value, ca.cq.aA());
			// Also raises three other notifications. Two of them reuse the names passed by the
			// Controllers and SelectedController setters, so those bindings are re-read on every
			// connection change.
			RaisePropertyChanged(ca.cq.aa());
			RaisePropertyChanged(ca.cq.f());
			RaisePropertyChanged(ca.cq.G());
		}
	}

	public bool IsNotConnected => !IsConnected;

	/// <summary>
	/// The controller's status and command messages, shown in the events panel.
	/// </summary>
	public ObservableCollection<string> Messages { get; } = new ObservableCollection<string>();

	internal void AddMessageToList(string message)
	{
		// Controller events may come from the SDK's threads.
		base.Dispatcher.Invoke(() => Messages.Add(message));
	}

	public string ControllerID
	{
		get
		{
			return _controllerID;
		}
		set
		{
			_controllerID = value;
		}
	}

	public string SerialNumber
	{
		get
		{
			return _serialNumber;
		}
		set
		{
			_serialNumber = value;
		}
	}

	public global::System.Collections.ObjectModel.ObservableCollection<global::OBNELIN.Marker.IlluminationControllersPlugin.Base.IIlluminationController> Controllers
	{
		get
		{
			return _controllers;
		}
		set
		{
			SetProperty(ref _controllers, value, ca.cq.f());
		}
	}

	public global::OBNELIN.Marker.IlluminationControllersPlugin.Base.IIlluminationController SelectedController
	{
		get
		{
			return _selectedController;
		}
		set
		{
			// Also raises one more notification, so bindings that depend on the selection are
			// refreshed.
			SetProperty(ref _selectedController, value, ca.cq.G());
			RaisePropertyChanged(ca.cq.g());
		}
	}

	public global::OBNELIN.Marker.IlluminationControllersPlugin.Base.IIlluminationController ConnectedController
	{
		get
		{
			return _connectedController;
		}
		set
		{
			SetProperty(ref _connectedController, value, ca.cq.H());
			// Resetting the index reloads channel 0 from ChannelDataList and queries its status.
			// This also happens when the controller is set to null on disconnect.
			ChannelIndex = 0;
			RaisePropertyChanged(ca.cq.h());
			RaisePropertyChanged(ca.cq.I());
			RaisePropertyChanged(ca.cq.i());
			// Rebuilds the channel rows, because a new controller can come with a different
			// ChannelDataList.Count.
			UpdateChannelVisibilities();
		}
	}

	/// <summary>
	/// From then on, each DataContext change copies the controller's connection state into
	/// IsConnected.
	/// </summary>
	public IlluminationControllerSettingView()
	{
		InitializeComponent();
		base.DataContextChanged += IlluminationControllerSettingView_DataContextChanged;
	}

	/// <summary>
	/// Is null when the DataContext is not a BasePluginIlluminationController. Most handlers
	/// dereference it without checking.
	/// </summary>
	private BasePluginIlluminationController Controller => base.DataContext as BasePluginIlluminationController;

	/// <summary>
	/// Returns the text before the first line feed, and an empty string for null or empty input.
	/// For example, "OK\r\nDONE" becomes "OK\r", because a carriage return is not removed.
	/// </summary>
	private string StripLastline(string text)
	{
		if (string.IsNullOrEmpty(text))
		{
			return string.Empty;
		}
		int lineEnd = text.IndexOf('\n');
		return (lineEnd > -1) ? text.Substring(0, lineEnd) : text;
	}

	/// <summary>
	/// Returns at once when the list is null or empty. Otherwise channelIndex must be a valid
	/// index.
	/// </summary>
	internal void ShowChannelData(int channelIndex)
	{
		if (ChannelDataList == null || ChannelDataList.Count == 0)
		{
			return;
		}
		ChannelConfigurationData channelConfigurationData = ChannelDataList[channelIndex];
		ChannelName = channelConfigurationData.Name;
		IsUsed = channelConfigurationData.IsConnected;
		// Blocks uploads only for the hardware settings. The name and IsUsed never call the
		// controller.
		IsUploadBlocked = true;
		// The mode comes first so that the brightness limits are in place before Brightness is
		// assigned. Delay and width come before ChannelRetrigger, so the stored retrigger is
		// checked against the right minimum.
		ChannelModeIndex = (int)channelConfigurationData.ChannelMode;
		Brightness = channelConfigurationData.Brightness;
		PulseDelay = channelConfigurationData.PulseDelay;
		PulseWidth = channelConfigurationData.PulseWidth;
		// Without this flag, switching the rating kind would clamp the previous channel's rating
		// and write the result into this channel's entry. For example, a current of 2 followed by
		// a voltage channel would briefly store 12.
		_isVoltageRatingRb = true;
		IsVoltageRating = channelConfigurationData.ChannelVoltageRating != 0.0;
		_isVoltageRatingRb = false;
		// A zero voltage rating selects the stored current rating, and any other value selects the
		// voltage rating.
		LightingRating = ((channelConfigurationData.ChannelVoltageRating == 0.0) ? channelConfigurationData.ChannelCurrentRating : channelConfigurationData.ChannelVoltageRating);
		ChannelRetrigger = channelConfigurationData.ChannelRetrigger;
		// Restores normal uploads, so later edits made through the bindings are handled as usual.
		IsUploadBlocked = false;
	}

	private void IlluminationControllerSettingView_Loaded(object sender, RoutedEventArgs e)
	{
		UpdateChannelVisibilities();
		ShowControllerData();
	}

	/// <summary>
	/// Always builds eight entries. For example, with 4 channels, entries 0 to 3 are visible and 4
	/// to 7 are collapsed. A list longer than 8 still shows only 8 rows.
	/// </summary>
	private void UpdateChannelVisibilities()
	{
		if (ChannelDataList == null)
		{
			return;
		}
		ObservableCollection<ChannelVisibility> observableCollection = new ObservableCollection<ChannelVisibility>();
		// A new collection is assigned instead of changing items, so the ChannelVisibilities
		// notification fires.
		for (int i = 0; i < 8; i++)
		{
			ChannelVisibility item = new ChannelVisibility
			{
				Visibility = ((ChannelDataList.Count <= i) ? Visibility.Collapsed : Visibility.Visible)
			};
			observableCollection.Add(item);
		}
		ChannelVisibilities = observableCollection;
	}

	/// <summary>
	/// Runs when the view unloads and marks the settings dialog as closed.
	/// </summary>
	private void ChannelDataList_Unloaded(object sender, RoutedEventArgs e)
	{
		Controller.IsSettingsDialogOpen = false;
		// If the dialog was cancelled, the controller is asked to reset its input data.
		if (Controller.IsSettingsDialogCancelled)
		{
			Controller.ResetInputData();
		}
	}

	/// <summary>
	/// The new DataContext must be a controller. A null or other type makes the cast or the member
	/// access throw.
	/// </summary>
	private void IlluminationControllerSettingView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
	{
		IsConnected = ((BaseDeviceController)Controller).IsConnected;
	}

	public string GetHelpID()
	{
		return ca.cq.aB();
	}

	/// <summary>
	/// Shows a wait cursor while discovery blocks the UI thread, then restores the previous cursor.
	/// </summary>
	private void DiscoverButton_Click(object sender, RoutedEventArgs e)
	{
		Cursor cursor = base.Cursor;
		base.Cursor = Cursors.Wait;
		global::System.Collections.Generic.IEnumerable<global::OBNELIN.Marker.IlluminationControllersPlugin.Base.IIlluminationController> collection = Controller.DiscoverControllers();
		// Replaces the whole list and preselects the first controller, or null when none is found.
		Controllers = new ObservableCollection<IIlluminationController>(collection);
		ObservableCollection<IIlluminationController> controllers = Controllers;
		IIlluminationController selectedController2;
		if (controllers == null)
		{
			selectedController2 = null;
		}
		else
		{
			selectedController2 = controllers.FirstOrDefault();
		}
		SelectedController = selectedController2;
		base.Cursor = cursor;
	}

	private void SetIpButton_Click(object sender, RoutedEventArgs e)
	{
	}

	/// <summary>
	/// Uses the same wait-cursor pattern as discovery and restores the cursor on the early return
	/// as well.
	/// </summary>
	private void ConnectButton_Click(object sender, RoutedEventArgs e)
	{
		Cursor cursor = base.Cursor;
		base.Cursor = Cursors.Wait;
		// Without a selection there is nothing to connect to, so the handler stops here.
		if (SelectedController == null)
		{
			base.Cursor = cursor;
			return;
		}
		// Setting ConnectedController resets the channel to 0 before IsConnected is refreshed. The
		// status query for channel 0 therefore runs first.
		ConnectedController = (IIlluminationController)Controller.Connect(SelectedController);
		IsConnected = ((BaseDeviceController)Controller).IsConnected;
		ShowControllerData();
		base.Cursor = cursor;
	}

	/// <summary>
	/// Does nothing until a controller is set as DataContext.
	/// </summary>
	internal void ShowControllerData()
	{
		if (Controller == null)
		{
			return;
		}
		ControllerData = Controller.DownloadControllerDataFromController();
		// The ID and serial number come from SelectedController, not from ConnectedController, and
		// are null while nothing is selected.
		ControllerID = SelectedController?.ControllerID;
		IIlluminationController selectedController = SelectedController;
		SerialNumber = selectedController?.SerialNumber.ToString();
	}

	/// <summary>
	/// Disconnects first, so that the IsConnected value read back already shows the new state.
	/// </summary>
	private void DisconnectButton_Click(object sender, RoutedEventArgs e)
	{
		((BaseDeviceController)Controller).Disconnect();
		IsConnected = ((BaseDeviceController)Controller).IsConnected;
		// Clearing the connected controller also resets the channel index and triggers one more
		// status download.
		ConnectedController = null;
		ShowControllerData();
	}

	/// <summary>
	/// Downloads the live status of the current channel and copies it into the display strings.
	/// </summary>
	private void ChannelStatusUpdateButton_Click(object sender, RoutedEventArgs e)
	{
		ChannelStatusData channelStatusData = Controller.DownloadChannelStatusDataFromController(ChannelIndex);
		// When no status comes back, all fields keep their previous values.
		if (channelStatusData == null)
		{
			return;
		}
		ChannelStatus = channelStatusData.ChannelInputStatus.ToString();
		// Dissipation and VoltageDrop get a fixed string, not measured data.
		Dissipation = ca.cq.ab();
		MeasuredCurrent = channelStatusData.ChannelLoadCurrent.ToString();
		SafePowerVoltage = channelStatusData.ChannelSafePowerVoltage.ToString();
		LightingVoltage = channelStatusData.ChannelLoadVoltage.ToString();
		ExpectedVoltage = channelStatusData.ChannelExpectedLoadVoltage.ToString();
		VoltageDrop = ca.cq.ab();
		DutyCycle = channelStatusData.ChannelDutyCycle.ToString();
		TriggerCount = channelStatusData.ChannelTriggerCount.ToString();
	}

	/// <summary>
	/// Does nothing while no controller is selected.
	/// </summary>
	private void WebInterfaceButton_Click(object sender, RoutedEventArgs e)
	{
		if (SelectedController == null)
		{
			return;
		}
		// With UseShellExecute set, the operating system picks the program for the composed target
		// made of a prefix and the IP address.
		var startInfo = new ProcessStartInfo
		{
			UseShellExecute = true,
			FileName = ca.cq.aC() + SelectedController.IPAddress
		};
		Process.Start(startInfo);
	}

	/// <summary>
	/// The events panel is shown only if Left Shift is held when the pointer enters the label, and
	/// is hidden otherwise. Each entry also downloads the controller data again.
	/// </summary>
	private void EventsLabel_MouseEnter(object sender, RoutedEventArgs e)
	{
		EventsVisibility = (Keyboard.IsKeyDown(Key.LeftShift) ? Visibility.Visible : Visibility.Collapsed);
		ShowControllerData();
	}

	/// <summary>
	/// Rounds the slider to one decimal, so 12.34 becomes 12.3. Math.Round rounds halves to even,
	/// so 0.25 becomes 0.2. Setting Value raises the event again, but the rounded value rounds to
	/// itself, so the second pass changes nothing.
	/// </summary>
	private void Slider_ValueDelta(object sender, RoutedPropertyChangedEventArgs<double> e)
	{
		((Slider)sender).Value = Math.Round(e.NewValue, 1);
	}
}
