/*
 * The three scan head formats used by the deprecated SC3 configuration.
 */
using System.Xml.Serialization;
using MsgPack.Serialization;
using OBNELIN.SPICE3.Utils;

namespace OBNELIN.SPICE3.RTB.DeprecatedConfig.SC3;

public enum ScanHeadFormat
{
    SL2_Single3D,
    SL2_Dual2D,
    XY2_100
}
