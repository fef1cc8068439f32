/*
 * Internal path type with an empty constructor, adding nothing to VectorGraphicPath.
 */
namespace OBNELIN.Marker.VectorGraphicElement
{
  internal class InternalVectorGraphicPath : VectorGraphicPath
  {
    public InternalVectorGraphicPath()
    {
      
    }
  }
}
