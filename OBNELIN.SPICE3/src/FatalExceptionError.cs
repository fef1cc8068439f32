/*
 * Fatal error causes numbered from 0; Unknown is the default value.
 */
namespace OBNELIN.SPICE3
{
    public enum FatalExceptionError
    {
        Unknown,
        ScannerError,
        FifoUnderflow,
        FifoOverflow,
        LaserAlarm,
        BeamIsAtRisk,
        ImminentArmingFailed,
    }
}
