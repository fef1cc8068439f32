/*
 * Exposes MOTF settings and encoder simulation as RPC methods. Get, set, load and store of the
 * configuration go to MotfConfigManager. Runtime actions go to MotfSysOperations and are keyed by
 * encoder ID where the driver call takes one.
 */
using OBNELIN.MsgPack.Rpc.Serialization;
using OBNELIN.SPICE3.Driver;
using OBNELIN.SPICE3.Utils;

namespace OBNELIN.SPICE3.RTB.Dispatcher
{
  [MsgPackRpcServiceContract]
  public class MotfDispatcher {
    [MsgPackRpcMethod]
    public MotfConfig GetMotfConfig() 
      => MotfConfigManager.Instance.Config;

    [MsgPackRpcMethod]
    public void SetMotfConfig(MotfConfig config)
      => MotfConfigManager.Instance.Config = config;

    [MsgPackRpcMethod]
    public void LoadMotfConfig()
      => MotfConfigManager.Instance.LoadConfig();

    [MsgPackRpcMethod]
    public void StoreMotfConfig()
      => MotfConfigManager.Instance.StoreConfig();

    [MsgPackRpcMethod]
    public bool IsEncoderSimulated( int encoderID )
      => MotfSysOperations.Instance.IsEncoderSimulated( encoderID );

    [MsgPackRpcMethod]
    public void SimulateEncoder( int encoderID, bool simulate )
      => MotfSysOperations.Instance.SimulateEncoder(encoderID, simulate);
    
    /// <summary>
    /// The driver returns speed and acceleration together through out parameters. This getter and
    /// the next each keep one value and discard the other, so reading both takes two driver calls.
    /// </summary>
    [MsgPackRpcMethod]
    public double GetSimulationSpeed(int encoderID) {
      MotfSysOperations.Instance.GetSimulationSpeed(out var speed, out var _, encoderID);
      return speed;
    }

    [MsgPackRpcMethod]
    public double GetSimulationAcceleration(int encoderID) {
      MotfSysOperations.Instance.GetSimulationSpeed(out var _, out var accel, encoderID);
      return accel;
    }

    /// <summary>
    /// Speed and acceleration are always written together, so changing one requires resending the
    /// other.
    /// </summary>
    [MsgPackRpcMethod]
    public void SetSimulationSpeed(int encoderID, double speed, double acceleration)
      => MotfSysOperations.Instance.SetSimulationSpeed(encoderID, speed, acceleration);

    [MsgPackRpcMethod]
    public int GetPendingParts()
      => MotfSysOperations.Instance.GetPendingParts();

    /// <summary>
    /// Clears the tile offset and rebuilds the composite transformation before resetting the MOTF
    /// hardware. ScannerDispatcher later inverts that composite when mapping positions back.
    /// </summary>
    [MsgPackRpcMethod]
    public void ResetMotfState() {
      ProcessVariableManager.Instance.Config.TileOffset = 0;
      ProcessVariableManager.Instance.UpdateCompositeTransformation();
      MotfSysOperations.Instance.ResetMotf();
    }

    [MsgPackRpcMethod]
    public double GetFactor1xSpeed()
      => MotfSysOperations.Instance.GetFactor1xSpeed();
    [MsgPackRpcMethod]
    public void SetFactor1xSpeed( double speed )
      => MotfSysOperations.Instance.SetFactor1xSpeed( speed );
  }
}
