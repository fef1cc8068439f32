using System;

namespace OBNELIN.Marker.Job
{
    /// <summary>
    /// The checks a job validation runs, as flags. The GUI names each category by its pen or
    /// settings check (LaserPen, LaserSettings, ...): those names are aliases of the categories.
    /// </summary>
    [Flags]
    public enum JobValidatorCategory
    {
        None = 0,
        Geometry = 1,
        Laser = 2,
        LaserPen = Laser,
        LaserSettings = Laser,
        Scanner = 4,
        ScannerPen = Scanner,
        ScanHeadSettings = Scanner,
        Ramping = 8,
        RampingPen = Ramping,
        RampSettings = Ramping,
        Wobble = 16,
        WobblePen = Wobble,
        WobbleSettings = Wobble,
        OpenPaths = 32,
        PathsClosed = OpenPaths,
        Motf = 64,
        MotfSettings = Motf,
        All = Geometry | Laser | Scanner | Ramping | Wobble | OpenPaths | Motf
    }
}
