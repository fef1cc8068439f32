/*
 * Holds an arc's angle, center and helix flag for a settings panel. Each setter goes through
 * SetPropertyInvokeCommandChanged, so a value that SetProperty accepts as new is flagged Modified
 * in the mask and reported through CommandChanged.
 */
using GlmSharp;

namespace OBNELIN.Marker.VectorGraphicElement.GUI
{
    /// <summary>Settings of an arc command; a null value stands for several differing values.</summary>
    public class ArcView : BaseVectorGraphicElementView
    {
        private double? _angle;
        private dvec3? _center;
        private bool? _isHelix;

        public double? Angle
        {
            get => _angle;
            // Assigning null takes the same path, so clearing the angle also counts as an edit.
            set => SetPropertyInvokeCommandChanged(ref _angle, value);
        }

        public dvec3? Center
        {
            get => _center;
            set => SetPropertyInvokeCommandChanged(ref _center, value);
        }

        public bool? IsHelix
        {
            get => _isHelix;
            set => SetPropertyInvokeCommandChanged(ref _isHelix, value);
        }
    }
}
