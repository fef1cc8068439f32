/*
 * Holds a cubic curve's end point and both control points for a settings panel, while the curve's
 * start comes from the inherited StartPoint. Each setter goes through
 * SetPropertyInvokeCommandChanged, so an accepted change is flagged Modified in the mask and
 * triggers CommandChanged.
 */
using GlmSharp;

namespace OBNELIN.Marker.VectorGraphicElement.GUI
{
    /// <summary>Settings of a cubic curve command.</summary>
    public class CubicCurveView : BaseVectorGraphicElementView
    {
        private dvec3 _endPoint;
        private dvec3 _firstControlPoint;
        private dvec3 _secondControlPoint;

        public dvec3 EndPoint
        {
            get => _endPoint;
            set => SetPropertyInvokeCommandChanged(ref _endPoint, value);
        }

        public dvec3 FirstControlPoint
        {
            get => _firstControlPoint;
            set => SetPropertyInvokeCommandChanged(ref _firstControlPoint, value);
        }

        public dvec3 SecondControlPoint
        {
            get => _secondControlPoint;
            set => SetPropertyInvokeCommandChanged(ref _secondControlPoint, value);
        }
    }
}
