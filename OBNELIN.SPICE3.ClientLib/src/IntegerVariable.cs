/*
 * Typed handle holding an integer ID, which only code in this assembly can construct.
 */
using OBNELIN.SPICE3.ClientLib;
using OBNELIN.SPICE3.MsgPack;
using MsgPack.Serialization;

namespace OBNELIN.SPICE3.ClientLib
{
    public class IntegerVariable
    {
        public int ID { get; private set; }
        internal IntegerVariable(int id)
        {
            ID = id;
        }

    }
}
