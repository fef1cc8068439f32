/*
 * Dialog view model that edits a start and an end time. On close it returns them as result
 * parameters keyed by their property names.
 */
using Prism.Mvvm;
using Prism.Services.Dialogs;
using OBNELIN.Marker.GUI.Common.Interactivity;
namespace OBNELIN.Marker.GUI.Renderer2D.Views
{
	public class CopySegmentViewModel : BaseDialogAwareViewModel
	{
		private double _startTime;

		private double _endTime;

		public double StartTime
		{
			get => _startTime;
			set => SetProperty(ref _startTime, value);
		}

		public double EndTime
		{
			get => _endTime;
			set => SetProperty(ref _endTime, value);
		}

		protected override void AppendResultParameters(IDialogParameters dialogParameters)
		{
			// The keys come from nameof, so callers read them back with the strings "StartTime"
			// and "EndTime".
			dialogParameters.Add(nameof(StartTime), StartTime);
			dialogParameters.Add(nameof(EndTime), EndTime);
		}
	}
}
