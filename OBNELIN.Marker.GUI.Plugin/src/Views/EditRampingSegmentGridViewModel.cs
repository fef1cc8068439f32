/*
 * Two concrete ramping-segment grid view models that differ only in the UseNegativeXValues flag
 * they hand to the shared base grid: false for the start variant, true for the end variant.
 */
using OBNELIN.Marker.GUI.Common.Views;
using System;

namespace OBNELIN.Marker.GUI.Plugin.Views
{
    public class EditStartRampingSegmentsGridViewModel : EditRampingSegmentsGridViewModel
    {

        public EditStartRampingSegmentsGridViewModel(Func<RampingValueViewModel> rowFactory) : base(rowFactory)
        {
        }

        protected override bool UseNegativeXValues => false;
    }

    public class EditEndRampingSegmentsGridViewModel : EditRampingSegmentsGridViewModel
    {

        public EditEndRampingSegmentsGridViewModel(Func<RampingValueViewModel> rowFactory) : base(rowFactory)
        {
        }

        /// <summary>
        /// The end grid is the only one of the two answering true here; both constructors just pass
        /// the row factory through.
        /// </summary>
        protected override bool UseNegativeXValues => true;
    }
}
