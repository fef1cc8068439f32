/*
 * Typed handle holding an integer ID, which only code in this assembly can construct.
 */
using OBNELIN.SPICE3.ClientLib;
using OBNELIN.SPICE3.MsgPack;
using MsgPack.Serialization;

namespace OBNELIN.SPICE3.ClientLib
{
    public class BooleanVariable
    {
        public int ID { get; private set; }
        internal BooleanVariable(int id)
        {
            ID = id;
        }

    }
}
