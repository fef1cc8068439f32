namespace OBNELIN.SPICE3
{
    public static class PredefinedVariables
    {
        public static readonly string ErrorCodeVariableName = "ErrorCode";

        /// <summary>
        /// Unknown is the only negative code; NoError is zero and the faults are positive.
        /// </summary>
        public enum ErrorCode
        {
            NoError =0,
            Unknown = -1,
            Aborted = 1, 
            OutOfField = 2, 
            LaserAlarm = 3, 
            ScannerError = 4,
            LaserAlertMWArea1 = 5,
            LaserAlertMWArea2 = 6,
            // The card server's names for the codes above.
            Abort = Aborted,
            BeamOutOfLimit = OutOfField
        }

        /// <summary>
        /// The code set for a stop that no other code describes.
        /// </summary>
        public const ErrorCode ErrorCodeDefault = ErrorCode.Unknown;
    }
}
