/*
 * Pairs a decoder's enabled flag and module id with its DecoderProfile and a MotfDirection.
 */
using GlmSharp;
using OBNELIN.Marker.Device.PositionDecoder;

namespace OBNELIN.Marker.Device.ScanController;

public class MotfDecoderProfile
{
    public bool Enabled { get; set; }

    public int ModuleId { get; set; }

    public DecoderProfile Profile { get; private set; }

    public MotfDirection Direction { get; set; }

    public MotfDecoderProfile()
    {
        Profile = new();
        // A zero vector gives azimuth 0 and elevation 0, which ToCartesian turns into +X.
        Direction = new(dvec3.Zero);
    }
}
