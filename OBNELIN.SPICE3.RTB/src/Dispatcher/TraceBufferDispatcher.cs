/*
 * Exposes the trace buffer event configuration over MessagePack RPC by forwarding each call to the
 * TraceBufferConfigManager singleton: load, store, and read or replace its Config property.
 */
using OBNELIN.MsgPack.Rpc.Serialization;

namespace OBNELIN.SPICE3.RTB.Dispatcher
{
  /// <summary>
  /// RPC service for the trace buffer's event configuration.
  /// </summary>
  [MsgPackRpcServiceContract]
  public class TraceBufferDispatcher {
    [MsgPackRpcMethod]
    public void LoadTraceBufferConfig()
      => TraceBufferConfigManager.Instance.LoadConfig();

    [MsgPackRpcMethod]
    public void StoreTraceBufferConfig()
      => TraceBufferConfigManager.Instance.StoreConfig();

    [MsgPackRpcMethod]
    public TraceBufferConfig GetTraceBufferConfig()
      => TraceBufferConfigManager.Instance.Config;

    /// <summary>
    /// The assignment runs the manager's Config setter.
    /// </summary>
    [MsgPackRpcMethod]
    public void SetTraceBufferConfig(TraceBufferConfig config)
      => TraceBufferConfigManager.Instance.Config = config;
  }
}
