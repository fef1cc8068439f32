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
                // The register's bits (Sfr1Bits: QA0, QB0, Index0, QA1, QB1, Index1, PartSensor)
                // are the MOTF status bits.
                return ((UInt32)MotfSysOperations.Instance.GetStatus());

            // Only Register0 and Register1 are handled. Any other enum value, including an
            // out-of-range cast, throws.
            default:
                throw new InvalidOperationException(String.Format(
                    "Unknown SF Register: '{0}'", (object)register));
        }
    }
}
