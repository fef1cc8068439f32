/*
 * Groups offset, rotation and scale vectors with an enable flag and an optional bit mask; new
 * instances start with zero offset and rotation, unit scale, enabled, and mask 0.
 */
namespace OBNELIN.Marker.JobElement {
  public class TransformationWrapper {
    public GlmSharp.dvec3 Offset { get; set; }
    
    public GlmSharp.dvec3 Rotation { get; set; }
    
    public GlmSharp.dvec3 Scale { get; set; }
   
    public bool IsEnabled { get; set; }
    
    public uint? BitMask { get; set; }

    public TransformationWrapper() {
      Offset = GlmSharp.dvec3.Zero;
      Rotation = GlmSharp.dvec3.Zero;
      Scale = GlmSharp.dvec3.Ones;
      IsEnabled = true;
      BitMask = 0u;
    }
  }
}
