 /*
  * Signals a version mismatch between client library and firmware. The parameterless constructor
  * supplies a fixed default message, and the other two pass their arguments straight to Exception.
  */
 using System;

namespace OBNELIN.SPICE3
{
    public class VersionMismatchException : Exception
    {
        #region Constructors and Destructors

        private const string _defaultMessage = "Version mismatch between ClientLib and Firmware.";
        public VersionMismatchException() : this(_defaultMessage) {}

        public VersionMismatchException(string message)
            : base(message)
        {
        }

        public VersionMismatchException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        #endregion
    }
}
