/*
 * Drives a laser by writing text commands to a SerialPort supplied by the caller. The owner
 * assigns delegates after construction that produce the command text; each one turns a value, or
 * nothing, into a line, and ExecuteCommand writes any non-blank result with WriteLine. DoConnect
 * and DoDisconnect are empty, so the port is opened and closed only through ConnectSerialPort and
 * DisconnectSerialPort. It must therefore be connected before Initialize or any request sends a
 * command. Chained requests run on a background task, framed by the optional pre-execute and
 * post-execute commands.
 */
namespace OBNELIN.MarkerPlugin.Devices.Laser
{
  using Newtonsoft.Json;
  using Newtonsoft.Json.Linq;

  using OBNELIN.Marker.Device;
  using OBNELIN.Marker.Device.GUI;
  using OBNELIN.Marker.Device.LaserController;
  using OBNELIN.Marker.Plugin;
  using OBNELIN.Marker.Profile.Model;

  using System;
  using System.Collections.Generic;
  using System.Dynamic;
  using System.IO.Ports;
  using System.Threading;
  using System.Threading.Tasks;

  /// <summary>
  /// The laser device plugin.
  /// </summary>
  [PluginMetadata("Generic serial laser", 
                  "Generic controller for a laser device that is controlled via a serial interface")]
  public class GenericSerialLaserDevice : BaseLaserControllerPlugin
  {
    #region Public Properties

    public SerialPort SerialPort { get; }

    public Func<double, string> PowerCommand { get; set; }

    public Func<double, string> PulseWidthCommand { get; set; }

    public Func<double, string> PulseRepetitionCommand { get; set; }

    public Func<string> SetupCommand { get; set; }

    public Func<string> CleanUpCommand { get; set; }

    public Func<string> PreExecuteCommand { get; set; }

    public Func<string> PostExecuteCommand { get; set; }

    #endregion

    #region Constructors and Destructors

    public GenericSerialLaserDevice(SerialPort serialPort)
    {
      this.Features = LaserControllerFeatureType.Frequency |
                                                  LaserControllerFeatureType.Power |
                                                  LaserControllerFeatureType.Modulation;

      this.SerialPort = serialPort;

      // These three chainable features are the only ones HandleExternalDeviceRequestAsync handles;
      // any other type makes it throw.
      this.SupportedChainableFeatureMap.Add(ChainableFeatureType.LaserPower, TransmitterReceiverType.Both);
      this.SupportedChainableFeatureMap.Add(ChainableFeatureType.LaserPulseRepetition, TransmitterReceiverType.Both);
      this.SupportedChainableFeatureMap.Add(ChainableFeatureType.LaserPulseWidth, TransmitterReceiverType.Both);
    }

    #endregion

    #region Overrides of BaseDeviceController

    /// <inheritdoc />
    public override void Initialize()
    {
      // Initialize sets IsInitialized after the setup command, like the other controllers.
      if (this.SetupCommand != null)  ExecuteCommand(this.SetupCommand.Invoke());
      this.IsInitialized = true;
    }

    #endregion

    #region Overrides of BaseLaserControllerPlugin

    /// <inheritdoc />
    protected override void CreateDefaultProfile()
    {
    }

    #endregion

    public void ConnectSerialPort()
    {
      // Opening only when the port is closed avoids the exception SerialPort.Open throws on a port
      // that is already open.
      if (!this.SerialPort.IsOpen)
        this.SerialPort.Open();
    }

    public void DisconnectSerialPort()
    {
      if(this.SerialPort.IsOpen)
      {
        // Pending stream data is flushed before the stream and the port are closed.
        this.SerialPort.BaseStream.Flush();
        this.SerialPort.BaseStream.Close();
        this.SerialPort.Close();
      }
    }

    /// <inheritdoc />
    protected override void DoConnect()
    {
    }

    /// <inheritdoc />
    protected override void DoDisconnect()
    {
    }

    #region Overrides of BaseProfileViewModel
    /// <inheritdoc />
    public override IList<SimpleValidator.Results.ValidationError> ValidateProperties()
    {
      return new List<SimpleValidator.Results.ValidationError>();
    }
    #endregion

    #region Overrides of BaseDeviceController
    /// <inheritdoc />
    public override async Task HandleExternalDeviceRequestAsync(IList<Tuple<ChainableFeatureType, ExpandoObject>> chainRequests, CancellationToken cancellationToken)
    {
      // The token goes only to StartNew, which skips the work if cancellation was already
      // requested; the loop itself never checks the token.
      Task task = Task.Factory.StartNew(() =>
      {
        // PreExecuteCommand and PostExecuteCommand are optional; an unset delegate sends nothing.
        ExecuteCommand(PreExecuteCommand?.Invoke());
        foreach (Tuple<ChainableFeatureType, ExpandoObject> tuple in chainRequests)
        {
          ChainableFeatureType type = tuple.Item1;
          // This is typed dynamic so the expando members below are bound at run time; reading a
          // missing member throws.
          dynamic             value = tuple.Item2;

          switch (type)
          {
            case ChainableFeatureType.LaserPower:
              // Unlike the pulse setters, this tolerates a null PowerCommand and simply sends
              // nothing.
              ExecuteCommand(PowerCommand?.Invoke(value.LaserPower));
              break;
            case ChainableFeatureType.LaserPulseRepetition:
              this.SetPulseRepetition(value.LaserPulseRepetition);
              break;
            case ChainableFeatureType.LaserPulseWidth:
              // The LaserPulseWidth member is passed to SetPulseWidth, which takes a string and
              // parses it as a double.
              this.SetPulseWidth(value.LaserPulseWidth);
              break;
            default:
              // Throwing here faults the task after earlier commands have already been written,
              // and PostExecuteCommand is skipped.
              throw new ArgumentOutOfRangeException(nameof(chainRequests), "HandleExternalDeviceRequestAsync: invalid chainableFeatureType ");
          }
        }
        ExecuteCommand(PostExecuteCommand?.Invoke());
      }, cancellationToken);

      await task;
    }
    #endregion

    #region Overrides of BaseDeviceController

    /// <inheritdoc />
    public override void SetPulseWidth(string pulseWidth)
    {
      // PulseWidthCommand must be set, because it is invoked without a null check. double.Parse
      // follows the current culture, so "0.5" can fail where a comma is the decimal separator.
      ExecuteCommand(PulseWidthCommand.Invoke(double.Parse(pulseWidth)));
    }

    /// <inheritdoc />
    public override void SetPulseRepetition(double frequency)
    {
      // PulseRepetitionCommand must also be set before this is called, since it is invoked
      // directly.
      ExecuteCommand(PulseRepetitionCommand.Invoke(frequency));
    }

    #endregion

    #region Overrides of BaseDeviceController

    /// <inheritdoc />
    public override double NormalizePowerValue(double power)
    {
      return (power/100); // source value is in percentage
    }


    #endregion

    #region Methods

    /// <summary>
    /// Null, empty or whitespace commands are dropped. Anything else is logged and written as one
    /// line, so the port must be open.
    /// </summary>
    private void ExecuteCommand(string command)
    {
      if (string.IsNullOrWhiteSpace(command))
        return;

      Logger.Info("Device " + this.PluginMetadata.ShortLabel + " is sending command " + command);
      this.SerialPort.WriteLine(command);
    }

    #endregion
  }
}
