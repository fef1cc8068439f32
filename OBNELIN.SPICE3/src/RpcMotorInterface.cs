/*
 * Event arguments for finished homing runs and moves. The axis is passed to the base class as its
 * integer ID, and the Axis property casts it back, so M2 travels as ID 2.
 */
namespace OBNELIN.SPICE3
{
    public class RpcHomeDoneEventArgs : RpcSpice3EventArgs
    {
        public MotorAxis Axis
        {
            get { return (MotorAxis)ID; }
        }

        public RpcHomeDoneEventArgs(MotorAxis axis)
            : base(RpcEventType.HomeDone, (int)axis)
        {
        }
    }

    public class RpcMoveDoneEventArgs : RpcSpice3EventArgs
    {
        public MotorAxis Axis
        {
            get { return (MotorAxis)ID; }
        }

        public RpcMoveDoneEventArgs(MotorAxis axis)
            : base(RpcEventType.MoveDone, (int)axis)
        {
        }
    }
}
