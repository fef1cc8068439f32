/*
 * Exposes adapter board operations on an IOPort as MessagePack RPC methods, each forwarding to the
 * AdapterBoardManager singleton. IsAdapterBoardEnabled is the exception: it turns the port into an
 * adapter index with the manager and reads the flag from the EmulatedEeprom singleton.
 */
using System.Collections.Generic;
using OBNELIN.MsgPack.Rpc.Serialization;
using OBNELIN.SPICE3.Driver;

namespace OBNELIN.SPICE3.RTB.Dispatcher
{
  /// <summary>
  /// RPC service for the adapter boards on the STIM and GPIO ports, served by AdapterBoardManager.
  /// </summary>
  [MsgPackRpcServiceContract]
  public class AdapterBoardDispatcher {
    [MsgPackRpcMethod]
    public AdapterBoardConfig GetAdapterBoardConfig(IOPort port)
      => AdapterBoardManager.Instance.GetConfig(port);

    /// <summary>
    /// Both setters end in SetAndUpgradeConfig; this one takes a whole config, the next a board
    /// name.
    /// </summary>
    [MsgPackRpcMethod]
    public void SetAdapterBoardConfig(IOPort port, AdapterBoardConfig config)
      => AdapterBoardManager.Instance.SetAndUpgradeConfig(port, config);

    [MsgPackRpcMethod]
    public void SetAdapterBoardConfigByName(IOPort port, string name)
      => AdapterBoardManager.Instance.SetAndUpgradeConfig(port, name);

    [MsgPackRpcMethod]
    public void EnableAdapterBoard(IOPort port, bool enable)
      => AdapterBoardManager.Instance.Enable(port, enable);

    /// <summary>
    /// Reads the enabled flag from EmulatedEeprom by adapter index rather than asking
    /// AdapterBoardManager.
    /// </summary>
    [MsgPackRpcMethod]
    public bool IsAdapterBoardEnabled(IOPort port)
      => EmulatedEeprom.Instance.IsEnabled(AdapterBoardManager.Instance.ToAdapterIndex(port));

    /// <summary>
    /// Answers with the manager's IsPresent for the port.
    /// </summary>
    [MsgPackRpcMethod]
    public bool SupportsAutoConfiguration(IOPort port)
      => AdapterBoardManager.Instance.IsPresent(port);

    [MsgPackRpcMethod]
    public bool IsAdapterBoardValid(IOPort port)
      => AdapterBoardManager.Instance.IsValid(port);

    [MsgPackRpcMethod]
    public List<string> GetAvailableAdapterBoardNames(IOPort port)
      => AdapterBoardManager.Instance.GetAvailableAdapterNames(port);

    [MsgPackRpcMethod]
    public string GetCurrentAdapterBoardName(IOPort port)
      => AdapterBoardManager.Instance.GetCurrentAdapterName(port);
  }
}
