/*
 * Internal text layer type that adds no members to VectorGraphicTextLayer.
 */
namespace OBNELIN.Marker.VectorGraphicElement
{
  internal class InternalVectorGraphicTextLayer : VectorGraphicTextLayer
  {
  }
}
