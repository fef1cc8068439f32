/*
 * Holds the error-handling settings for two output paths. The I/O path reports errors as uint
 * codes and also carries pulse and setup timings. The serial path reports them as strings.
 * ErrorAction<T> maps ScanControllerError and RaydimeMeterError values onto one configured value
 * per category through GetAction. IOConfig, SerialConfig and each ErrorAction are get-only and
 * created with their owner, so callers change them in place, for example with CopyFrom, rather
 * than replacing them.
 */
using OBNELIN.Marker.Common;

namespace OBNELIN.Marker.GUI.Common
{
    public class ErrorHandlingConfig
    {
        public ErrorHandlingIOConfig IOConfig { get; } = new ErrorHandlingIOConfig();
        public ErrorHandlingSerialConfig SerialConfig { get; } = new ErrorHandlingSerialConfig();
        public bool UseAffectedScanController { get; set; }
    }

    public class ErrorHandlingIOConfig
    {
        public bool Enabled { get; set; }
        public string IOController { get; set; }
        public string Port { get; set; }
        public int PulseWidth { get; set; } = 10;
        public int SetupTime { get; set; }
        /// <summary>
        /// Get-only, so stored values are changed property by property or via CopyFrom, never by
        /// assigning a new ErrorAction.
        /// </summary>
        public ErrorAction<uint> ErrorAction { get; } = new ErrorAction<uint>();
        public bool UseStateMode { get; set; } = true;
    }

    public class ErrorHandlingSerialConfig
    {
        public bool Enabled { get; set; }
        public string SerialController { get; set; }
        public string Port { get; set; }
        public ErrorAction<string> ErrorAction { get; } = new ErrorAction<string>();
        
    }

    public class ErrorAction<T>
    {
        public T Laser { get; set; }
        public T ScanController { get; set; }
        public T ScanHead { get; set; }
        public T OutOfField { get; set; }
        public T Aborted { get; set; }
        public T RaydimeMeterDevice { get; set; }
        public T RaydimeMeterMeasurement { get; set; }
        public T ImageProcessingObjectNotFound { get; set; }
        public T ImageProcessingObjectOutOfRange { get; set; }

        /// <summary>
        /// Both ScanHead and ScanHeadStatus share the ScanHead value. Any value not listed,
        /// including future enum members, falls through to ScanController. For example,
        /// LaserDriverError returns Laser.
        /// </summary>
        public T GetAction(ScanControllerError error)
        {
            return error switch
            {
                ScanControllerError.Aborted => Aborted,
                ScanControllerError.OutOfField => OutOfField,
                ScanControllerError.ScanHead => ScanHead,
                ScanControllerError.ScanHeadStatus => ScanHead,
                ScanControllerError.LaserDriverError => Laser,
                _ => ScanController
            };
        }

        /// <summary>
        /// Only NoDevice and Measurement are mapped. Every other value returns default(T), which is
        /// 0 for uint and null for string. Neither GetAction overload returns the two
        /// ImageProcessing values.
        /// </summary>
        public T GetAction(RaydimeMeterError error)
        {
            return error switch
            {
                RaydimeMeterError.NoDevice => RaydimeMeterDevice,
                RaydimeMeterError.Measurement => RaydimeMeterMeasurement,
                _ => default
            };
        }

        /// <summary>
        /// Copies all nine values from source onto this instance. A null source throws
        /// NullReferenceException on the first read.
        /// </summary>
        public void CopyFrom(ErrorAction<T> source)
        {
            Laser = source.Laser;
            ScanController = source.ScanController;
            ScanHead = source.ScanHead;
            OutOfField = source.OutOfField;
            Aborted = source.Aborted;
            ImageProcessingObjectNotFound = source.ImageProcessingObjectNotFound;
            ImageProcessingObjectOutOfRange = source.ImageProcessingObjectOutOfRange;
            RaydimeMeterDevice = source.RaydimeMeterDevice;
            RaydimeMeterMeasurement = source.RaydimeMeterMeasurement;
        }
    }
}
