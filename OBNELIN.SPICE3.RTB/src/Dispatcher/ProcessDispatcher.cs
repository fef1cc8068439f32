/*
 * Exposes process variables as RPC methods on ProcessVariableManager.Instance. Whole-config get,
 * set, load and store are plain forwards. The speed-scale and transformation setters write one
 * field and then call the manager's matching update method, while SetVariables calls neither
 * update method.
 */
using OBNELIN.MsgPack.Rpc.Serialization;
using OBNELIN.SPICE3.Driver;

namespace OBNELIN.SPICE3.RTB.Dispatcher
{
  [MsgPackRpcServiceContract]
  public class ProcessDispatcher {
    [MsgPackRpcMethod]
    public void LoadVariables()
      => ProcessVariableManager.Instance.LoadConfig();

    [MsgPackRpcMethod]
    public void StoreVariables()
      => ProcessVariableManager.Instance.StoreConfig();

    [MsgPackRpcMethod]
    public ProcessVariables GetVariables()
      => ProcessVariableManager.Instance.Config;

    [MsgPackRpcMethod]
    public void SetVariables(ProcessVariables pv)
      => ProcessVariableManager.Instance.Config = pv;

    [MsgPackRpcMethod]
    public double GetSpeedScale()
      => ProcessVariableManager.Instance.Config.SpeedScale;

    /// <summary>
    /// Writes the scale and then calls UpdateScaledSpeeds. Only this setter triggers that
    /// recomputation; replacing the config through SetVariables does not.
    /// </summary>
    [MsgPackRpcMethod]
    public void SetSpeedScale(double scale) {
      ProcessVariableManager.Instance.Config.SpeedScale = scale;
      ProcessVariableManager.Instance.UpdateScaledSpeeds();
    }

    /// <summary>
    /// Reads the time scale from the engine, not from the process-variable config.
    /// </summary>
    [MsgPackRpcMethod]
    public double GetTimeScale()
      => EngineSysOperations.Instance.GetTimeScale();

    [MsgPackRpcMethod]
    public Utils.Transform3D GetTransformation()
      => ProcessVariableManager.Instance.Config.Transformation;

    /// <summary>
    /// Stores the transform and then rebuilds the composite. ScannerDispatcher inverts
    /// CompositeTransformation to recover pre-transform positions, so that step depends on the
    /// rebuild here.
    /// </summary>
    [MsgPackRpcMethod]
    public void SetTransformation(Utils.Transform3D transform) {
      var mgr = ProcessVariableManager.Instance;
      mgr.Config.Transformation = transform;
      mgr.UpdateCompositeTransformation();
    }
  }
}
