/*
 * Exposes laser control as RPC methods, each forwarding to a process-wide singleton.
 * LaserConfigManager holds the laser configuration, and PowerCalibration holds one calibration
 * table per power controller. EngineSysOperations handles pilot, arming, status and power scale,
 * and the command manager's list executor switches the laser on and off. Each PowerChannels value
 * is mapped to controller index 0 or 1: the calibration methods match exact enum values in a
 * switch, while the power-scale methods test enum bits. Every parameterless variant acts on
 * controller 0.
 */
using System;
using OBNELIN.MsgPack.Rpc.Serialization;
using OBNELIN.SPICE3.Driver;
using OBNELIN.SPICE3.RTB.ListCommand;
using OBNELIN.SPICE3.Utils;
namespace OBNELIN.SPICE3.RTB.Dispatcher
{
  [MsgPackRpcServiceContract]
  public class LaserDispatcher {
    [MsgPackRpcMethod]
    public void LoadLaserConfig()
      => LaserConfigManager.Instance.LoadConfig();
    [MsgPackRpcMethod]
    public void StoreLaserConfig()
      => LaserConfigManager.Instance.StoreConfig();
    [MsgPackRpcMethod]
    public LaserConfig GetLaserConfig()
      => LaserConfigManager.Instance.Config;
    /// <summary>
    /// Replaces the whole config object, so the power-scale setters below write their fields into
    /// whichever object was set last.
    /// </summary>
    [MsgPackRpcMethod]
    public void SetLaserConfig(LaserConfig config)
      => LaserConfigManager.Instance.Config = config;

    /// <summary>
    /// Shorthand for PowerController1, which the switch below maps to calibration index 0.
    /// </summary>
    [MsgPackRpcMethod]
    public uint[] GetPowerCalibration()
      => GetPowerCalibrationByEngine( PowerChannels.PowerController1 );
    [MsgPackRpcMethod]
    public uint[] GetPowerCalibrationByEngine( PowerChannels powerTargetChannel ) {
      switch( powerTargetChannel ) {
        case PowerChannels.PowerController1:
          return PowerCalibration.Instance.GetCalibration( 0 );
        case PowerChannels.PowerController2:
          return PowerCalibration.Instance.GetCalibration( 1 );
        case PowerChannels.PowerControllerAll:
          throw new ArgumentException( "Unable to retrieve both power calibrations at once!" );
        default:
          throw new ArgumentException($"PowerTargetChannel {powerTargetChannel} not supported!");
      }
    }

    [MsgPackRpcMethod]
    public void SetPowerCalibration(uint[] calibrationValues)
      => SetPowerCalibrationByEngine(calibrationValues, PowerChannels.PowerController1);
    [MsgPackRpcMethod]
    public void SetPowerCalibrationByEngine( uint[] calibrationValues, PowerChannels powerTargetChannel ) {
      switch( powerTargetChannel ) {
        case PowerChannels.PowerController1:
          PowerCalibration.Instance.SetCalibration( calibrationValues, 0 );
          break;
        case PowerChannels.PowerController2:
          PowerCalibration.Instance.SetCalibration( calibrationValues, 1 );
          break;
        case PowerChannels.PowerControllerAll:
          PowerCalibration.Instance.SetCalibration( calibrationValues, 0 );
          PowerCalibration.Instance.SetCalibration( calibrationValues, 1 );
          break;
        default:
          throw new ArgumentException( $"PowerTargetChannel {powerTargetChannel} not supported!" );
      }
    }

    [MsgPackRpcMethod]
    public void LoadPowerCalibration()
      => LoadPowerCalibrationByEngine(PowerChannels.PowerController1);
    [MsgPackRpcMethod]
    public void LoadPowerCalibrationByEngine(PowerChannels powerTargetChannel) {
      switch (powerTargetChannel) {
        case PowerChannels.PowerController1:
          PowerCalibration.Instance.LoadCalibration( 0 );
          break;
        case PowerChannels.PowerController2:
          PowerCalibration.Instance.LoadCalibration( 1 );
          break;
        case PowerChannels.PowerControllerAll:
          PowerCalibration.Instance.LoadCalibration( 0 );
          PowerCalibration.Instance.LoadCalibration( 1 );
          break;
        default:
          throw new ArgumentException( $"PowerTargetCHannel {powerTargetChannel} not supported!" );
      }
    }

    [MsgPackRpcMethod]
    public void CreatePowerCalibration()
      => CreatePowerCalibrationByEngine(PowerChannels.PowerController1);
    [MsgPackRpcMethod]
    public void CreatePowerCalibrationByEngine(PowerChannels powerTargetChannel) {
      switch (powerTargetChannel) {
        case PowerChannels.PowerController1:
          PowerCalibration.Instance.Create( 0 );
          break;
        case PowerChannels.PowerController2:
          PowerCalibration.Instance.Create( 1 );
          break;
        case PowerChannels.PowerControllerAll:
          PowerCalibration.Instance.Create( 0 );
          PowerCalibration.Instance.Create( 1 );
          break;
        default:
          throw new ArgumentException( $"PowerTargetChannel {powerTargetChannel} not supported!" );
      }
    }

    [MsgPackRpcMethod]
    public void StorePowerCalibration()
      => StorePowerCalibrationByEngine(PowerChannels.PowerController1);
    [MsgPackRpcMethod]
    public void StorePowerCalibrationByEngine(PowerChannels powerTargetChannel) {
      switch (powerTargetChannel) {
        case PowerChannels.PowerController1:
          PowerCalibration.Instance.StoreCalibration( 0 );
          break;
        case PowerChannels.PowerController2:
          PowerCalibration.Instance.StoreCalibration( 1 );
          break;
        case PowerChannels.PowerControllerAll:
          PowerCalibration.Instance.StoreCalibration( 0 );
          PowerCalibration.Instance.StoreCalibration( 1 );
          break;
        default:
          throw new ArgumentException( $"PowerTargetChannel {powerTargetChannel} not supported!" );
      }
    }
    
    [MsgPackRpcMethod]
    public bool IsPilotEnabled()
      => EngineSysOperations.Instance.IsPilotEnabled();
    [MsgPackRpcMethod]
    public void EnablePilot(bool enable)
      => EngineSysOperations.Instance.EnablePilot(enable);

    [MsgPackRpcMethod]
    public bool IsLaserArmed()
      => EngineSysOperations.Instance.IsLaserArmed();
    [MsgPackRpcMethod]
    public void ArmLaser(bool enable)
      => EngineSysOperations.Instance.ArmLaser(enable);

    /// <summary>
    /// Casts the engine's status value to int so the RPC reply carries a plain number.
    /// </summary>
    [MsgPackRpcMethod]
    public int ReadLaserStatus()
      => (int) EngineSysOperations.Instance.ReadLaserStatus();

    [MsgPackRpcMethod]
    public double GetPowerScale()
      => EngineSysOperations.Instance.GetPowerScale(0);

    /// <summary>
    /// A target whose bits include all of PowerController1's bits reads engine 0. Any other target,
    /// including one with no bits set, reads engine 1. Because only one value can be returned, a
    /// combined target resolves to engine 0 whenever it contains PowerController1's bits.
    /// </summary>
    [MsgPackRpcMethod]
    public double GetPowerScaleByTarget(PowerChannels target)
      => EngineSysOperations.Instance.GetPowerScale(((int)target & (int)PowerChannels.PowerController1) == (int)PowerChannels.PowerController1 ? 0 : 1);

    /// <summary>
    /// Sets engine 0 first and then mirrors the value into the config's PowerScale field, so
    /// hardware and config carry the same scale. If the engine call throws, the config keeps its
    /// old value.
    /// </summary>
    [MsgPackRpcMethod]
    public void SetPowerScale(double scale) {
      EngineSysOperations.Instance.SetPowerScale( 0, scale );
      LaserConfigManager.Instance.Config.PowerScale = scale;
    }

    [MsgPackRpcMethod]
    public void SetPowerScaleByTarget(PowerChannels target, double scale) {
      // Each controller's bits are tested independently. A target holding both controllers' bits
      // updates engine 0 and then engine 1, with PowerScale and PowerScale1 in the config to
      // match. A target holding neither changes nothing and raises no error.
      if (((int)target & (int)PowerChannels.PowerController1) == (int)PowerChannels.PowerController1) {
        EngineSysOperations.Instance.SetPowerScale(0, scale);
        LaserConfigManager.Instance.Config.PowerScale = scale;
      }
      if (((int)target & (int)PowerChannels.PowerController2) == (int)PowerChannels.PowerController2) {
        EngineSysOperations.Instance.SetPowerScale(1, scale);
        LaserConfigManager.Instance.Config.PowerScale1 = scale;
      }
    }

    /// <summary>
    /// Passes a fixed constant to the executor's internal-list call; LaserOff below differs only in
    /// the constant it passes.
    /// </summary>
    [MsgPackRpcMethod]
    public void LaserOn() 
      => CommandManager.Instance.listExecutor.EnqueueInternalListAndTryWaitForDone(0x01800001);

    [MsgPackRpcMethod]
    public void LaserOff()
      => CommandManager.Instance.listExecutor.EnqueueInternalListAndTryWaitForDone(0x01800002);
  }
}
