/*
 * Exposes quadrature-decoder settings as RPC methods. Configuration get, set, load and store
 * forward to QuadratureDecoderConfigManager, and encoder reset and position reads forward to the
 * driver's QuadratureDecoderSysOperations by encoder ID.
 */
using OBNELIN.MsgPack.Rpc.Serialization;

namespace OBNELIN.SPICE3.RTB.Dispatcher
{
  [MsgPackRpcServiceContract]
  public class QuadratureDecoderDispatcher {
    [MsgPackRpcMethod]
    public void LoadQuadratureDecoderConfig()
      => QuadratureDecoderConfigManager.Instance.LoadConfig();

    [MsgPackRpcMethod]
    public void StoreQuadratureDecoderConfig()
      => QuadratureDecoderConfigManager.Instance.StoreConfig();

    [MsgPackRpcMethod]
    public QuadratureDecoderConfig GetQuadratureDecoderConfig()
      => QuadratureDecoderConfigManager.Instance.Config;

    [MsgPackRpcMethod]
    public void SetQuadratureDecoderConfig(QuadratureDecoderConfig config)
      => QuadratureDecoderConfigManager.Instance.Config = config;

    /// <summary>
    /// The encoder ID is passed to the driver unchanged, with no range check here.
    /// </summary>
    [MsgPackRpcMethod]
    public void ResetEncoderPosition(int encoderID)
      => Driver.QuadratureDecoderSysOperations.Instance.ResetEncoder(encoderID);

    [MsgPackRpcMethod]
    public int ReadEncoderPosition(int encoderID)
      => Driver.QuadratureDecoderSysOperations.Instance.ReadEncoderPosition(encoderID);
  }
}
