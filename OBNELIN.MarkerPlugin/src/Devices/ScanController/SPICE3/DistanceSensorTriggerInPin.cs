namespace OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3
{
    /// <summary>
    /// Values encode connector in bits 8 and up (A=0, B=1, C=2) and pin in the low byte; B11 = 256
    /// + 11 = 267.
    /// </summary>
    public enum DistanceSensorTriggerInPin
    {
        /// <summary>
        /// Bit 16 lies above every connector/pin code, so None cannot match a real pin.
        /// </summary>
        None = 1 << 16, // can be used to override hardware standard and for default disable
        A7 = 7, // default for coherent AR
        A11 = 11, // default for coherent HL ARM
        B7 = (1 << 8) + A7,
        B11 = (1 << 8) + A11,
        C7 = (2 << 8) + A7,
        C11 = (2 << 8) + A11,
    }
}
