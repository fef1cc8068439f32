/*
 * Internal layer type with no members beyond those of VectorGraphicLayer.
 */
namespace OBNELIN.Marker.VectorGraphicElement
{
  internal class InternalVectorGraphicLayer : VectorGraphicLayer
  {
  }
}
