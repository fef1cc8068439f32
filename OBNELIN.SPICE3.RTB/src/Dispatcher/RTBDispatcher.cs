/*
 * Exposes MsgPack RPC service contracts whose methods mostly forward straight to driver-side
 * singletons: configuration update control, head and power corrections, event configuration, file
 * handles, fonts, GPIO ports and internal diagnostics. ConfigurationUpdater's UpdateActive flag is
 * shared state: BeginUpdate and EndUpdate toggle it, and while it is set, the head-correction set,
 * delete and store calls are handed to the updater's Defer methods instead of HeadCorrection. GPIO
 * setters refuse ports assigned to an adapter card where they check for one, push the value to the
 * hardware, and then mirror it into the GPIO config. InternalDispatcher checks the client library
 * version against the firmware and validates or converts command lists.
 */
using System.Linq;
using OBNELIN.MsgPack.Rpc.Serialization;
using OBNELIN.SPICE3;
using OBNELIN.SPICE3.Driver;
using OBNELIN.SPICE3.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using OBNELIN.MsgPack.Rpc;

namespace OBNELIN.SPICE3.RTB.Dispatcher
{
  /// <summary>
  /// Can be built with the RpcServer so each update call can read the calling client's network
  /// endpoint; with the parameterless constructor no endpoint is available.
  /// </summary>
  [MsgPackRpcServiceContract(ExtendedAccess = true)]
  public class ConfigurationDispatcher
  {
    /// <summary>
    /// Stays null when the parameterless constructor is used; the null-conditional calls below then
    /// pass a null endpoint to the updater.
    /// </summary>
    private RpcServer _rpcServer;

    #region ctors

    public ConfigurationDispatcher()
    {
    }

    public ConfigurationDispatcher(RpcServer rpcServer)
    {
      _rpcServer = rpcServer;
    }

    #endregion

    [MsgPackRpcMethod]
    public void BeginUpdate()
    {
      // The null-conditional cuts the whole chain short when there is no server, and the "as" cast
      // yields null if the remote endpoint is not an IPEndPoint, so the updater may receive null
      // either way.
      ConfigurationUpdater.Instance.ActivateUpdate(true, _rpcServer?.GetRemotePoint().RawClient.Client.RemoteEndPoint as System.Net.IPEndPoint);
    }

    [MsgPackRpcMethod]
    public void EndUpdate()
    {
      // Same endpoint lookup as BeginUpdate, but it passes false to end the update.
      ConfigurationUpdater.Instance.ActivateUpdate(false, _rpcServer?.GetRemotePoint().RawClient.Client.RemoteEndPoint as System.Net.IPEndPoint);
    }

    [MsgPackRpcMethod]
    public void AbortUpdate()
    {
      // Calls Flush directly and passes no client endpoint, unlike BeginUpdate and EndUpdate.
      ConfigurationUpdater.Instance.Flush();
    }

    [MsgPackRpcMethod]
    public bool IsUpdateActive()
    {
      return ConfigurationUpdater.Instance.UpdateActive;
    }
  }

  /// <summary>
  /// Covers two correction kinds: head corrections addressed by head and correction index, and a
  /// single power correction built from a header and per-position factors.
  /// </summary>
  [MsgPackRpcServiceContract]
  public class CorrectionDispatcher
  {
    [MsgPackRpcMethod]
    public void SetHeadCorrection(int head, int correction)
    {
      // While a configuration update is active, the change goes to the updater rather than to
      // HeadCorrection.
      if (ConfigurationUpdater.Instance.UpdateActive)
      {
        ConfigurationUpdater.Instance.DeferCorrection(head, correction);
      }
      else
      {
        HeadCorrection.Instance.SetCorrection(head, correction, false);
      }
    }

    [MsgPackRpcMethod]
    public void HeadCorrectionDelete(int head, int correction)
    {
      if (ConfigurationUpdater.Instance.UpdateActive)
      {
        ConfigurationUpdater.Instance.DeferDeleteCorrection(head, correction);
      }
      else
      {
        HeadCorrection.Instance.Delete(head, correction);
      }
    }

    [MsgPackRpcMethod]
    public void LoadHeadCorrections()
    {
      // Not routed through the updater, so loading applies immediately even during an active
      // update.
      HeadCorrection.Instance.LoadCorrection();
    }

    [MsgPackRpcMethod]
    public void StoreHeadCorrections()
    {
      if (ConfigurationUpdater.Instance.UpdateActive)
      {
        ConfigurationUpdater.Instance.DeferStoreCorrection();
      }
      else
      {
        // Reached only when no update is active; otherwise the store is deferred.
        HeadCorrection.Instance.StoreCorrection();
      }
    }

    [MsgPackRpcMethod]
    public bool HeadCorrectionExists(int head, int correction)
    {
      return HeadCorrection.Instance.Exists(head, correction);
    }

    [MsgPackRpcMethod]
    public OpticalParameters GetOpticalParametersHeadCorrection(int head, int correction)
    {
      return HeadCorrection.Instance.GetOpticalParameters(head, correction);
    }

    [MsgPackRpcMethod]
    public string GetHeadCorrectionHash(int head, int correction)
    {
      // Reads the Hash property from the same optical parameters that
      // GetOpticalParametersHeadCorrection returns.
      return HeadCorrection.Instance.GetOpticalParameters(head, correction).Hash;
    }

    [MsgPackRpcMethod]
    public void SelectHeadCorrection(int head, int correction)
    {
      // Rejects the selection before touching the engine, so an invalid index never reaches
      // EnableAndSelectFieldCorrection.
      if (!HeadCorrection.Instance.IsCorrectionValid(head, correction))
      {
        throw new ArgumentException($"There is no valid correction {correction} set for head {head}");
      }

      // Reads the head's current enable state and passes it back unchanged, so only the selected
      // correction index changes.
      bool enableFieldCorrection = EngineSysOperations.Instance.IsFieldCorrectionEnabled(head);
      EngineSysOperations.Instance.EnableAndSelectFieldCorrection(head, enableFieldCorrection, correction);
    }

    [MsgPackRpcMethod]
    public int GetSelectedHeadCorrection(int head)
    {
      return EngineSysOperations.Instance.GetSelectedFieldCorrection(head);
    }

    [MsgPackRpcMethod]
    public void CreatePowerCorrection(OpticalParameters header)
    {
      // Starts a power correction from the supplied optical header; ChangePowerCorrectionValue
      // then adjusts factors at individual 3D positions.
      PowerCorrection.Instance.Create(header);
    }

    [MsgPackRpcMethod]
    public void ChangePowerCorrectionValue(Point3D position, double factor)
    {
      PowerCorrection.Instance.ChangeValue(position, factor);
    }

    [MsgPackRpcMethod]
    public void SetPowerCorrection()
    {
      PowerCorrection.Instance.SetCorrection();
    }

    [MsgPackRpcMethod]
    public void GetPowerCorrection()
    {
      PowerCorrection.Instance.GetCorrection();
    }

    [MsgPackRpcMethod]
    public void LoadPowerCorrection()
    {
      PowerCorrection.Instance.LoadCorrection();
    }

    [MsgPackRpcMethod]
    public void StorePowerCorrection()
    {
      PowerCorrection.Instance.StoreCorrection();
    }

    [MsgPackRpcMethod]
    public OpticalParameters GetOpticalParametersPowerCorrection()
    {
      return PowerCorrection.Instance.GetHeader();
    }
  }

  /// <summary>
  /// Holds the event configuration in the manager; Get and Set work on that in-memory object, and
  /// Load and Store move it to and from persistent storage.
  /// </summary>
  [MsgPackRpcServiceContract]
  public class EventDispatcher
  {
    /// <summary>
    /// Loads the Event Configuration from Flash
    /// </summary>
    [MsgPackRpcMethod]
    public void LoadEventConfig()
    {
      EventConfigManager.Instance.LoadConfig();
    }

    /// <summary>
    /// Stores the Event Configuration to Flash
    /// </summary>
    [MsgPackRpcMethod]
    public void StoreEventConfig()
    {
      EventConfigManager.Instance.StoreConfig();
    }

    [MsgPackRpcMethod]
    public EventConfig GetEventConfig()
    {
      return EventConfigManager.Instance.Config;
    }

    [MsgPackRpcMethod]
    public void SetEventConfig(EventConfig config)
    {
      // Replaces the whole configuration object held by the manager with the one the client sent.
      EventConfigManager.Instance.Config = config;
    }
  }

  /// <summary>
  /// Handle-based file access: FileOpen or GetFileHandle yields an int handle that the size, read,
  /// write and close calls then take.
  /// </summary>
  [MsgPackRpcServiceContract]
  public class FileDispatcher
  {
    [MsgPackRpcMethod]
    public long FileGetSize(int fileHandle)
    {
      return FileManager.Instance.FileGetSize(fileHandle);
    }

    [MsgPackRpcMethod]
    public void FileDelete(DirectorySelector path, string fileName)
    {
      FileManager.Instance.FileDelete(path, fileName);
    }

    [MsgPackRpcMethod]
    public int FileOpen(DirectorySelector path, string fileName, FileMode fileMode)
    {
      return FileManager.Instance.FileOpen(path, fileName, fileMode);
    }

    [MsgPackRpcMethod]
    public void FileClose(int fileHandle)
    {
      FileManager.Instance.FileClose(fileHandle);
    }

    [MsgPackRpcMethod]
    public int GetFileHandle(DirectorySelector path, string fileName)
    {
      return FileManager.Instance.GetFileHandle(path, fileName);
    }

    [MsgPackRpcMethod]
    public byte[] FileRead(int fileHandle, int maxDataSize)
    {
      // Returns at most maxDataSize bytes from the file behind the handle.
      return FileManager.Instance.FileRead(fileHandle, maxDataSize);
    }

    [MsgPackRpcMethod]
    public void FileWrite(int fileHandle, byte[] data, int dataLength)
    {
      // dataLength is passed alongside the array, so the amount written is not taken from data
      // alone.
      FileManager.Instance.FileWrite(fileHandle, data, dataLength);
    }

    [MsgPackRpcMethod]
    public bool FileExists(DirectorySelector path, string fileName)
    {
      return FileManager.Instance.FileExists(path, fileName);
    }
  }

  /// <summary>
  /// Forwards to the font manager held by CommandManager; load and store take a ushort id, while
  /// get, delete and activate take an int.
  /// </summary>
  [MsgPackRpcServiceContract]
  public class FontDispatcher
  {
    [MsgPackRpcMethod]
    public Font GetFont(int id)
    {
      return CommandManager.Instance.fontManager.GetFont(id);
    }

    [MsgPackRpcMethod]
    public void SetFont(Font f)
    {
      CommandManager.Instance.fontManager.SetFont(f);
    }

    [MsgPackRpcMethod]
    public void LoadFont(ushort id)
    {
      CommandManager.Instance.fontManager.LoadFont(id);
    }

    [MsgPackRpcMethod]
    public void StoreFont(ushort id)
    {
      CommandManager.Instance.fontManager.StoreFont(id);
    }

    [MsgPackRpcMethod]
    public void DeleteFont(int fontID)
    {
      CommandManager.Instance.fontManager.RemoveFont(fontID);
    }

    [MsgPackRpcMethod]
    public void SetFontActive(int fontID)
    {
      CommandManager.Instance.fontManager.SetActive(fontID);
    }
  }

  [MsgPackRpcServiceContract]
  public class GpioDispatcher
  {
    /// <summary>
    /// The {0} placeholder is filled with the port name by the GPIO setters that refuse
    /// adapter-card ports.
    /// </summary>
    internal const string ConfigCannotBeChangedOnPort_Message = "Configuration can not be changed on {0} because the port is assigned to a OBNELIN Adapter Card!";

    [MsgPackRpcMethod]
    public void LoadGpioConfig()
    {
      GpioConfigManager.Instance.LoadConfig();
    }

    [MsgPackRpcMethod]
    public void StoreGpioConfig()
    {
      GpioConfigManager.Instance.StoreConfig();
    }

    [MsgPackRpcMethod]
    public GpioConfig GetGpioConfig()
    {
      GpioConfig config = new GpioConfig();
      // Distinct removes enum members that share an underlying value, so each port is added to the
      // result at most once.
      foreach (IOPort ioPort in Enum.GetValues(typeof(IOPort)).Cast<IOPort>().Distinct())
      {
        // Adapter-card ports report the adapter's config, other ports report their stored GPIO
        // config, and ports found in neither are left out of the result.
        if (AdapterBoardManager.Instance.IsObnelinAdapterCard(ioPort))
        {
          config.Ports.Add(ioPort, AdapterBoardManager.Instance.GetConfig(ioPort).Config);
        }
        else if (GpioConfigManager.Instance.Config.Ports.ContainsKey(ioPort))
        {
          config.Ports.Add(ioPort, GpioConfigManager.Instance.Config.Ports[ioPort]);
        }
      }

      return config;
    }

    [MsgPackRpcMethod]
    public void SetGpioConfig(GpioConfig config)
    {
      // Every incoming port is checked before anything is changed, so one adapter-card port
      // rejects the whole request and leaves the stored config untouched.
      foreach (IOPort ioPort in config.Ports.Keys)
      {
        if (AdapterBoardManager.Instance.IsObnelinAdapterCard(ioPort))
        {
          throw new NotSupportedException(string.Format(ConfigCannotBeChangedOnPort_Message, ioPort));
        }
      }

      // Fills in ports the client left out with their current settings, so a partial config merges
      // rather than drops ports. For example, with ports A and B stored and only B sent, the
      // result has the new B and the old A.
      foreach (IOPort ioPort in GpioConfigManager.Instance.Config.Ports.Keys)
      {
        if (!config.Ports.ContainsKey(ioPort))
        {
          // This adds entries to the caller's config object itself before it is stored.
          config.Ports.Add(ioPort, GpioConfigManager.Instance.Config.Ports[ioPort]);
        }
      }

      // The merged object becomes the stored config, replacing the previous reference.
      GpioConfigManager.Instance.Config = config;
    }

    [MsgPackRpcMethod]
    public int GpioGetPinCount(IOPort port)
    {
      return PortSysOperations.Instance.GetPinCount(port);
    }

    [MsgPackRpcMethod]
    public int GpioGetGroupCount(IOPort port)
    {
      return PortSysOperations.Instance.GetGroupCount(port);
    }

    [MsgPackRpcMethod]
    public IOVoltage[] GpioGetSupportedIOLevels(IOPort port)
    {
      return PortSysOperations.Instance.GetSupportedIOLevels(port);
    }

    [MsgPackRpcMethod]
    public IODirection[] GpioGetSupportedDirections(IOPort port)
    {
      return PortSysOperations.Instance.GetSupportedDirections(port);
    }

    [MsgPackRpcMethod]
    public IOPinMapping[] GpioGetAvailableIOPinMappingList()
    {
      return PortSysOperations.Instance.GetAvailableIOPinMappingList();
    }

    // I/O Level

    [MsgPackRpcMethod]
    public IOVoltage GpioGetIOLevel(IOPort port)
    {
      return PortSysOperations.Instance.GetPortLevel(port);
    }

    [MsgPackRpcMethod]
    public void GpioSetIOLevel(IOPort port, IOVoltage level)
    {
      if (AdapterBoardManager.Instance.IsObnelinAdapterCard(port))
      {
        throw new NotSupportedException(string.Format(ConfigCannotBeChangedOnPort_Message, port));
      }

      // Applied to the hardware first, then recorded in the config's entry for this port; the same
      // order is used by the polarity, function, direction, delay and width setters.
      PortSysOperations.Instance.SetPortLevel(port, level);
      GpioConfigManager.Instance.Config.Ports[port].IOLevel = level;
    }

    // I/O Polarity

    [MsgPackRpcMethod]
    public Polarity[] GpioGetPolarities(IOPort port)
    {
      return PortSysOperations.Instance.GetPortPolarities(port);
    }

    [MsgPackRpcMethod]
    public void GpioSetPolarities(IOPort port, Polarity[] polarityValues)
    {
      if (AdapterBoardManager.Instance.IsObnelinAdapterCard(port))
      {
        throw new NotSupportedException(string.Format(ConfigCannotBeChangedOnPort_Message, port));
      }

      PortSysOperations.Instance.SetPortPolarities(port, polarityValues);
      GpioConfigManager.Instance.Config.Ports[port].Polarities = polarityValues;
    }

    // I/O Function

    [MsgPackRpcMethod]
    public int[] GpioGetFunctions(IOPort port)
    {
      return PortSysOperations.Instance.GetPortFunctions(port);
    }

    [MsgPackRpcMethod]
    public void GpioSetFunctions(IOPort port, int[] functions)
    {
      if (AdapterBoardManager.Instance.IsObnelinAdapterCard(port))
      {
        throw new NotSupportedException(string.Format(ConfigCannotBeChangedOnPort_Message, port));
      }

      PortSysOperations.Instance.SetPortFunctions(port, functions);
      GpioConfigManager.Instance.Config.Ports[port].Functions = functions;
    }

    // I/O Direction

    [MsgPackRpcMethod]
    public IODirection[] GpioGetDirections(IOPort port)
    {
      return PortSysOperations.Instance.GetPortDirections(port);
    }

    [MsgPackRpcMethod]
    public void GpioSetDirections(IOPort port, IODirection[] directions)
    {
      if (AdapterBoardManager.Instance.IsObnelinAdapterCard(port))
      {
        throw new NotSupportedException(string.Format(ConfigCannotBeChangedOnPort_Message, port));
      }

      PortSysOperations.Instance.SetPortDirections(port, directions);
      GpioConfigManager.Instance.Config.Ports[port].Directions = directions;
    }

    // I/O Write Delay

    [MsgPackRpcMethod]
    public double GpioGetWriteDelay(IOPort port)
    {
      return PortSysOperations.Instance.GetPortWriteDelay(port);
    }

    [MsgPackRpcMethod]
    public void GpioSetWriteDelay(IOPort port, double delay)
    {
      // Unlike the level, polarity, function and direction setters, this method makes no
      // adapter-card check before writing.
      PortSysOperations.Instance.SetPortWriteDelay(port, delay);
      GpioConfigManager.Instance.Config.Ports[port].WriteDelay = delay;
    }

    // I/O Write Width

    [MsgPackRpcMethod]
    public double GpioGetWriteWidth(IOPort port)
    {
      return PortSysOperations.Instance.GetPortWriteWidth(port);
    }

    [MsgPackRpcMethod]
    public void GpioSetWriteWidth(IOPort port, double width)
    {
      PortSysOperations.Instance.SetPortWriteWidth(port, width);
      GpioConfigManager.Instance.Config.Ports[port].WriteWidth = width;
    }

    // I/O Port Read

    [MsgPackRpcMethod]
    public uint GpioRead(IOPort port)
    {
      // Reads the port's current value, whereas GpioGetOutput asks for the port's output value.
      return PortSysOperations.Instance.ReadPort(port);
    }

    [MsgPackRpcMethod]
    public uint GpioGetOutput(IOPort port)
    {
      return PortSysOperations.Instance.GetPortOutput(port);
    }

    // I/O Port Write

    [MsgPackRpcMethod]
    public void GpioWrite(IOPort port, PinAction action, uint value)
    {
      // The write goes to the hardware only; nothing is recorded in the GPIO config.
      PortSysOperations.Instance.WritePort(port, action, value);
    }
  }

  /// <summary>
  /// Like ConfigurationDispatcher, it can take the RpcServer so the client's version can be
  /// attached to the calling remote point.
  /// </summary>
  [MsgPackRpcServiceContract(ExtendedAccess = true)]
  public class InternalDispatcher
  {
    private RpcServer _rpcServer;
    /// <summary>
    /// Starts as new Version(), which is 0.0, until SetClientLibVersion succeeds.
    /// </summary>
    public Version ClientLibVersion { get; private set; }

    #region ctors

    public InternalDispatcher()
    {
      ClientLibVersion = new Version();
    }

    public InternalDispatcher(RpcServer rpcServer)
    {
      ClientLibVersion = new Version();
      _rpcServer = rpcServer;
    }

    #endregion

    private static readonly NLog.Logger _log = NLog.LogManager.GetCurrentClassLogger();

    #region methods

    [MsgPackRpcMethod]
    public void SetClientLibVersion(string clientVersionString)
    {
      _log.Info("SetClientLibVersion: " + clientVersionString);
      // Version's string constructor throws on a malformed string, so a bad version string fails
      // the call before any state changes.
      var clientVersion = new Version(clientVersionString);

      // Check API Version
      if (clientVersion.Major < 2)
      {
        // The firmware check runs only for client major versions below 2; newer clients skip it
        // entirely.
        var systemDispatcher = new SystemDispatcher();
        var firmwareVersion = systemDispatcher.GetFirmwareVersion();
        var fwVersion = new Version(firmwareVersion);
        // Only major and minor must match. For example, client 1.4.7 with firmware 1.4.2 passes,
        // while client 1.3.0 with firmware 1.4.2 throws.
        if (fwVersion.Major != clientVersion.Major || fwVersion.Minor != clientVersion.Minor)
        {
          throw new VersionMismatchException(
              "API Version mismatch between ClientLib: " + clientVersionString + ", and SP-ICE 3 Card Firmware: " +
              firmwareVersion + " (" + systemDispatcher.GetFirmwareProductVersion() + ").");
        }
      }

      // Stored only after the version check has passed, so a mismatched client leaves the previous
      // value in place.
      ClientLibVersion = clientVersion;

      if (_rpcServer != null)
      {
        // Attaches the version to the calling client's remote point; this is skipped when the
        // dispatcher was built without a server.
        _rpcServer.GetRemotePoint().ClientInfo = ClientLibVersion;
      }
    }

    [MsgPackRpcMethod]
    public void ResetExecution()
    {
      OBNELIN.SPICE3.Driver.Controller.Instance.Reset();
    }

    [MsgPackRpcMethod]
    public void EnableLaserSyncLoopback(bool enable)
    {
      OBNELIN.SPICE3.Driver.EngineSysOperations.Instance.EnableLaserSyncLoopback(enable);
    }

    [MsgPackRpcMethod]
    public void Comment(string comment)
    {
      _log.Info("Comment: {0}", comment);
    }

    [MsgPackRpcMethod]
    public void TestInternal(int moduleID, int testID)
    {
      // Only module 0 has tests, and its switch has only a default branch, so every testID is
      // passed to Controller.Test.
      if (moduleID == 0)
      {
        switch (testID)
        {
          default:
            Controller.Instance.Test(testID);   // Testfunction inside driver (TEVI5 / FPGA)
            break;
        }
      }
      else
      {
        throw new NotSupportedException($"No internal tests have been defined for moduleID={moduleID}");
      }
    }

    [MsgPackRpcMethod]
    public double GetEncoderScale(int moduleID)
    {
      return MotfSysOperations.Instance.GetEncoderScale(moduleID);  // Function from driver (SPC3Thin, TEVI5, FPGA)
    }

    [MsgPackRpcMethod]
    public string GetDriverStat()
    {
      return OBNELIN.SPICE3.Driver.EngineSysOperations.Instance.GetDriverStat();   // Function from driver (SPC3Thin, TEVI5)
    }

    [MsgPackRpcMethod]
    public void ClearDriverStat()
    {
      OBNELIN.SPICE3.Driver.EngineSysOperations.Instance.ClearDriverStat();   // Function from driver (SPC3thin, TEVI5)
    }

    [MsgPackRpcMethod]
    public CommandList CheckList(CommandList cl)
    {
      // Validate each command and do (optional) conversion
      foreach (Command c in cl)
      {
        // The same list instance is returned, so any conversion done in place on its commands
        // reaches the client.
        CommandValidator.ConvertAndValidate(c);
      }
      return cl;
    }

    [MsgPackRpcMethod]
    public Command CheckCommand(Command c)
    {
      CommandValidator.ConvertAndValidate(c);
      return c;
    }

    [MsgPackRpcMethod]
    public CommandList ConvertCommandList(string oldList)
    {
      // Parses the legacy string form, converts its commands and copies them into a newly created
      // CommandList.
      var commandList = LegacyCommand.CommandList.FromString(oldList);
      CommandList cl = CommandList.Create();
      cl.AddRange(commandList.ConvertCommands());
      return cl;
    }

    [MsgPackRpcMethod]
    public Command ConvertCommand(string oldCommand)
    {
      // Parses with Command.FromString directly, not with the legacy parser that
      // ConvertCommandList uses.
      return Command.FromString(oldCommand);
    }


    #endregion
  }
}
