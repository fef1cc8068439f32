/*
 * Internal engine type that adds nothing beyond calling the base constructor.
 */
namespace OBNELIN.Marker.VectorGraphicElement
{
  internal class InternalVectorGraphicEngine : VectorGraphicEngine
  {
    public InternalVectorGraphicEngine() : base()
    {
    }
  }
}
