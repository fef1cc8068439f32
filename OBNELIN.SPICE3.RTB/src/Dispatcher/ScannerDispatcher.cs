/*
 * Exposes scanner configuration, positions, axis disabling and head bias as RPC methods. Positions
 * read from the engine are extended with a pre-transformation nominal point, computed by inverting
 * ProcessVariableManager's composite transformation. Axis masks use bits 0 to 2 for one head. When
 * the configured head format allows axes above bit 2, bits 3 to 5 address head 1, and only head 0
 * may be named.
 */
using System;
using OBNELIN.MsgPack.Rpc.Serialization;
using OBNELIN.SPICE3.Driver;
using OBNELIN.SPICE3.Utils;

namespace OBNELIN.SPICE3.RTB.Dispatcher
{
  [MsgPackRpcServiceContract]
  public class ScannerDispatcher {
    [MsgPackRpcMethod]
    public void LoadScannerConfig()
      => ScannerConfigManager.Instance.LoadConfig();

    [MsgPackRpcMethod]
    public void StoreScannerConfig()
      => ScannerConfigManager.Instance.StoreConfig();

    [MsgPackRpcMethod]
    public ScannerConfig GetScannerConfig()
      => ScannerConfigManager.Instance.Config;

    [MsgPackRpcMethod]
    public void SetScannerConfig(ScannerConfig config)
      => ScannerConfigManager.Instance.Config = config;

    /// <summary>
    /// Subtracts the tile adjustment from the controller position.
    /// </summary>
    [MsgPackRpcMethod]
    public Point3D GetNominalPosition() {
      return MacroVectorExecutor.Instance.ControllerPosition - ProcessVariableManager.Instance.TileAdjustment;
    }

    /// <summary>
    /// Maps the post-transformation nominal XYZ back through the inverse composite and keeps the M
    /// component unchanged. It mutates the passed object in place and recomputes the inverse on
    /// every call.
    /// </summary>
    private void UpdateNominalBeforeTransformation(Positions positions) {
      var invTransform = ProcessVariableManager.Instance.CompositeTransformation.Invert();
      var nominalBefore = invTransform.Transform(positions.NominalAfterTransformation.XYZ);
      positions.NominalBeforeTransformation = new Point4D(nominalBefore, positions.NominalAfterTransformation.M);
    }

    [MsgPackRpcMethod]
    public Positions ReadPositions() {
        var positions = EngineSysOperations.Instance.GetPositions();
        UpdateNominalBeforeTransformation(positions);
        return positions;
    }
    
    [MsgPackRpcMethod]
    public Positions ReadLastPositions() {
        var positions = EngineSysOperations.Instance.GetLastPositions();
        UpdateNominalBeforeTransformation(positions);
        return positions;
    }

    [MsgPackRpcMethod]
    public void DisableAxes( int head, Axes axes ) {
        // Axes outside the head format's mask are rejected first: with an allowed mask of 7, axes
        // 8 gives 8 & ~7 = 8 and throws.
        var headFormat = ScannerConfigManager.Instance.Config.HeadFormat;
        var allowedAxes = ScannerConfig.GetAxes( headFormat );

        if( ( (int)axes & ~(int)allowedAxes ) != 0 )
            throw new ArgumentException( $"Cannot disable axes '{axes}' of head {head}: the current head format '{headFormat}' only supports axes '{allowedAxes}'" );

        // In a wide format, head 0's mask is split: for axes 41 (binary 101001), head 1 gets (41
        // >> 3) & 7 = 5 and head 0 gets 41 & 7 = 1. Head 1 is disabled before head 0.
        if( ( (int)allowedAxes & ~7 ) != 0 ) {
            if( head != 0 )
                throw new ArgumentException($"Cannot disable axes '{axes}' of head {head}: the current head format '{headFormat}' only supports head 0");
            
            EngineSysOperations.Instance.DisableAxes(head+1, (Axes)((((int)axes)>>3)&7));
        }
        EngineSysOperations.Instance.DisableAxes(head, (Axes)((((int)axes))&7));
    }

    [MsgPackRpcMethod]
    public Axes GetDisabledAxes( int head ) {
        var headFormat = ScannerConfigManager.Instance.Config.HeadFormat;
        var allowedAxes = ScannerConfig.GetAxes( headFormat );
        // The head's own mask is read before the wide-format head check.
        var disabledAxes = EngineSysOperations.Instance.GetDisabledAxes(head);

        if( ( (int)allowedAxes & ~7 ) != 0 ) {
            if( head != 0 )
                throw new ArgumentException($"Unable to query disabled axes for head {head}: the current head format '{headFormat}' only supports head 0");
            
            var otherDisabledAxes = EngineSysOperations.Instance.GetDisabledAxes(head+1);
            // Reverses the split in DisableAxes: head 1's mask is shifted left by 3 and merged
            // above head 0's bits.
            disabledAxes |= (Axes)((int)otherDisabledAxes << 3);
        }
        return disabledAxes;
    }

    /// <summary>
    /// Reads the bias from the engine, while SetHeadBias below writes through ScannerConfigManager.
    /// </summary>
    [MsgPackRpcMethod]
    public Point3D GetHeadBias( int head )
      => EngineSysOperations.Instance.GetHeadBias( head );

    [MsgPackRpcMethod]
    public void SetHeadBias( int head, Axes axes, double[] biases )
      => ScannerConfigManager.Instance.SetHeadBias( head, axes, biases );
  }
}
