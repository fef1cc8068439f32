namespace OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3
{
    /// <summary>
    /// Same encoding as the trigger-in pins: connector in bits 8 and up, pin in the low byte; C8 =
    /// 512 + 8 = 520.
    /// </summary>
    public enum DistanceSensorTriggerOutPin
    {
        None = 1 << 16, // can be used to override hardware standard and for default disable
        A8 = 8, // default for coherent AR
        A12 = 12, // default for coherent HL ARM
        B8 = (1 << 8) + A8,
        B12 = (1 << 8) + A12,
        C8 = (2 << 8) + A8,
        C12 = (2 << 8) + A12,
    }
}
