/*
 * Path type whose constructor sets HasJump to false on every new instance.
 */
namespace OBNELIN.Marker.VectorGraphicElement
{
  internal class InternalNonJumpVectorGraphicPath : VectorGraphicPath
  {
    public InternalNonJumpVectorGraphicPath()
    {
      HasJump = false;
    }
  }
}
