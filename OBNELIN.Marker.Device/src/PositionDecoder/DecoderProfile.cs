/*
 * Holds the settings for one position decoder: index use, direction inversion, distance per count,
 * source type and a nested simulation block.
 */
namespace OBNELIN.Marker.Device.PositionDecoder;

public class DecoderProfile
{
    public bool EnableIndex { get; set; } = false;

    public bool InvertDirection { get; set; } = false;

    /// <summary>
    /// Defaults to 1.0, so one count equals one distance unit until this is changed.
    /// </summary>
    public double DistancePerCount { get; set; } = 1.0d;

    public DecoderSourceType SourceType { get; set; } = DecoderSourceType.QuadratureDecoder;

    /// <summary>
    /// The private setter means callers edit this object's fields in place and never replace it.
    /// </summary>
    public SimulationData Simulation { get; private set; } = new();

    public class SimulationData
    {
        public bool Enabled { get; set; }
        public double Speed { get; set; }
        public double Acceleration { get; set; }
    }
}
