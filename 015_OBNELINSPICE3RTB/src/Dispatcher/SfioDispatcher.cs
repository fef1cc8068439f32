using System;
using MsgPack.Serialization;
using OBNELIN.MsgPack.Rpc.Serialization;
using OBNELIN.SPICE3.Driver;

namespace OBNELIN.SPICE3.RTB.Dispatcher;

/// <summary>
/// Dispatcher class for SfioDriver classes.
/// </summary>
[MsgPackRpcServiceContract]
public class SfioDispatcher
{
    /// <summary>
    /// Register0 is passed straight through from the port, while Register1 is assembled here from
    /// the MOTF status flags.
    /// </summary>
    [MsgPackRpcMethod]
    public UInt32 SfioRead(SfRegister register)
    {
        switch (register)
        {
            case SfRegister.Register0:
                return PortSysOperations.Instance.ReadSfio(0);
            case SfRegister.Register1:
                // Each MOTF status flag maps to one Sfr1Bits bit. If no flag is set, the result is
                // zero.
                var ret = Sfr1Bits.None;
                var motfStatus = MotfSysOperations.Instance.GetStatus();
                
                if ((motfStatus & MotfStatus.MotfActiveFrame) != 0)
                    ret |= Sfr1Bits.MotfActive;
                if ((motfStatus & MotfStatus.MotfStart) != 0)
                    ret |= Sfr1Bits.MfMotfStart;
                if ((motfStatus & MotfStatus.MotfFrame) != 0)
                    ret |= Sfr1Bits.MfMotfFrame;
                if ((motfStatus & MotfStatus.ElementStart) != 0)
                    ret |= Sfr1Bits.MfElementStart;
                if ((motfStatus & MotfStatus.ElementEnd) != 0)
                    ret |= Sfr1Bits.MfElementEnd;
                if ((motfStatus & MotfStatus.ElementStep) != 0)
                    ret |= Sfr1Bits.MfElementStep;
                if ((motfStatus & MotfStatus.FrameSync) != 0)
                    ret |= Sfr1Bits.MfFrameSync;

                // The cast exposes the assembled flag set as the raw register word that clients
                // expect.
                return ((UInt32)ret);

            // Only Register0 and Register1 are handled. Any other enum value, including an
            // out-of-range cast, throws.
            default:
                throw new InvalidOperationException(String.Format(
                    "Unknown SF Register: '{0}'", (object)register));
        }
    }
}
