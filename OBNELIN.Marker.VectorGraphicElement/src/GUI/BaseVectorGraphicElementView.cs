using System;
using System.Windows;
using GlmSharp;

namespace OBNELIN.Marker.VectorGraphicElement.GUI
{
    /// <summary>
    /// Base of the views of the geometric commands: they show their points through
    /// <see cref="PointTransformation"/> and start at <see cref="StartPoint"/>, the end of the
    /// previous command.
    /// </summary>
    public class BaseVectorGraphicElementView : BaseMetafileCommandView
    {
        private dvec3 _startPoint;
        private double _length;
        private bool _hasUserEditJobsPermission = true;
        private dmat4 _pointTransformation = dmat4.Identity;

        public dmat4 PointTransformation
        {
            get => _pointTransformation;
            set
            {
                if (SetProperty(ref _pointTransformation, value))
                    OnPointTransformationChanged();
            }
        }

        public bool HasUserEditJobsPermission
        {
            get => _hasUserEditJobsPermission;
            set => SetProperty(ref _hasUserEditJobsPermission, value);
        }

        public dvec3 StartPoint
        {
            get => _startPoint;
            set
            {
                if (SetProperty(ref _startPoint, value))
                    OnStartPointChanged();
            }
        }

        /// <summary>Length of the command as shown.</summary>
        public double Length
        {
            get => _length;
            set => SetProperty(ref _length, value);
        }

        /// <summary>Called when the user asks to edit the pen.</summary>
        public Action EditPenClicked { get; set; }

        protected void OnEditPenClick(object sender, RoutedEventArgs e) => EditPenClicked?.Invoke();

        protected virtual void OnStartPointChanged() { }

        protected virtual void OnPointTransformationChanged() { }
    }
}
