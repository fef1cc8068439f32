/*
 * Groups the mark-on-the-fly settings. These are part distance, reset speed, debounce and
 * suppression, response time, offset, the endless speed-scale limits and margin, plus a primary
 * and a secondary decoder profile.
 */
using GlmSharp;
using OBNELIN.Marker.Device.PositionDecoder;

namespace OBNELIN.Marker.Device.ScanController;

public class MarkOnTheFlyProfile
{
    public double PartDistance { get; set; }
    public double ResetSpeed { get; set; } = 5;

    public bool EnableDebounce { get; set; }
    public double DebounceTime { get; set; }

    public bool EnableSuppression { get; set; }
    public double SuppressionDistance { get; set; }

    public double ResponseTime { get; set; }

    public dvec3 Offset { get; set; }
    public MotfDecoderProfile PrimaryMotfDecoder { get; set; }
    public MotfDecoderProfile SecondaryMotfDecoder { get; set; }

    public double MinimumEndlessMotfSpeedScale { get; set; } = 0.1;
    public double MaximumEndlessMotfSpeedScale { get; set; } = 1;

    public double Margin { get; set; }

    public MarkOnTheFlyProfile()
    {
        // The decoders start with module ids 0 and 1, pointing along +X and +Y.
        PrimaryMotfDecoder = new() { ModuleId = 0, Direction = new(dvec3.UnitX) };
        SecondaryMotfDecoder = new() { ModuleId = 1, Direction = new(dvec3.UnitY) };
    }

    /// <summary>
    /// Returns the secondary decoder whenever the primary's id differs, even if neither matches;
    /// with the defaults, id 5 yields the secondary.
    /// </summary>
    public MotfDecoderProfile GetDecoderByID(int decoderID) => (PrimaryMotfDecoder.ModuleId == decoderID) ? PrimaryMotfDecoder : SecondaryMotfDecoder;
}
