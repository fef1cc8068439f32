/*
 * Raised when axes leave their permitted travel. The affected axes and a limit value are kept in
 * the exception's Data dictionary rather than in fields. Every constructor chains into one of the
 * last two, which fill that dictionary.
 */
using System;

namespace OBNELIN.SPICE3
{
    public class OutOfTravelException : ExecutionException
    {
        private const string _defaultMessage = "At least one of the axes was out of the allowed field during execution.";

        public MotorAxes Axes
        {
            get
            {
                // Returns None when there is no axes entry; otherwise it unboxes the stored Int32
                // back into the flag mask.
                if (!Data.Contains("axes")) return MotorAxes.None;

                return (MotorAxes)Data["axes"];
            }
        }

        public OutOfTravelException()
               : this(MotorAxes.None, _defaultMessage, 0)
        {

        }

        public OutOfTravelException(MotorAxes axes)
            : this(axes, _defaultMessage, 0)
        {

        }

        public OutOfTravelException(String message)
            : this(MotorAxes.None, message, 0)
        {

        }

        public OutOfTravelException(Exception innerException)
            : this(MotorAxes.None, _defaultMessage, innerException, 0)
        {

        }

        public OutOfTravelException(String message, Exception innerException)
            : this(MotorAxes.None, message, innerException, 0)
        {

        }

        public OutOfTravelException(MotorAxes axes, String message, System.Int32 limit = 0)
            : base(message)
        {
            // The axes are stored as a plain Int32. The limit defaults to 0 and has no property of
            // its own, so it can only be read through Data["limit"].
            Data["axes"] = (Int32)axes;
            Data["limit"] = limit;
        }

        public OutOfTravelException(MotorAxes axes, String message, Exception innerException, System.Int32 limit = 0)
            : base(message, innerException)
        {
            Data["axes"] = (Int32)axes;
            Data["limit"] = limit;
        }
    }  
}
