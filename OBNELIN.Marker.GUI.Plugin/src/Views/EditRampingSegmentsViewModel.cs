/*
 * Dialog view model over a ramping-segment grid. It keeps a typed reference to that grid and can
 * move the selection to the row whose X matches a given ramping point.
 */
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.Views;
using OBNELIN.Marker.Job;
using System;
using System.Linq;

namespace OBNELIN.Marker.GUI.Plugin.Views
{
    public class EditRampingSegmentsViewModel : BaseSimpleGridDialogAwareViewModel<RampingValueViewModel>
    {
        #region Constructor

        public EditRampingSegmentsViewModel(BaseSimpleGridViewModel<RampingValueViewModel> simpleGridViewModel) : base(simpleGridViewModel)
        {
            // The `as` cast leaves GridViewModel null when the passed grid is not an
            // EditRampingSegmentsGridViewModel.
            GridViewModel = simpleGridViewModel as EditRampingSegmentsGridViewModel;
        }

        #endregion

        internal EditRampingSegmentsGridViewModel GridViewModel { get; }

        internal void SelectPoint(RampingPoint rampingPoint)
        {
            // Rows match within 0.001, so a point at X 2.0005 selects a row at 2.0. The first
            // match wins, and a null point matches no row.
            SelectedIndex = Rows.IndexOf(Rows.FirstOrDefault(r => rampingPoint != null && Math.Abs(r.X - rampingPoint.X) < 0.001));
        }
    }
}
