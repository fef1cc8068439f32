/*
 * Dialog view model for a guide line's position and angle. On open it reads X, Y and angle from
 * the parameters and hides the fields that do not apply. On close it returns all three values
 * under the same names.
 */
using System.Windows;
using Prism.Services.Dialogs;
using OBNELIN.Marker.GUI.Common.Interactivity;

namespace OBNELIN.Marker.GUI.Renderer2D.Views
{
	public class GuideLineSettingsViewModel : BaseDialogAwareViewModel
	{
		private double _xCoord;

		private double _yCoord;

		private double _angle;

		/// <summary>
		/// The enum default is Visible, so each field is shown until DoOnDialogOpened collapses it.
		/// </summary>
		private Visibility _xPosVisibility;

		private Visibility _yPosVisibility;

		private Visibility _angleVisibility;

		public double XCoord
		{
			get => _xCoord;
			set => SetProperty(ref _xCoord, value);
		}

		public double YCoord
		{
			get => _yCoord;
			set => SetProperty(ref _yCoord, value);
		}

		public double Angle
		{
			get => _angle;
			set => SetProperty(ref _angle, value);
		}

		/// <summary>
		/// Only an exact angle of 0 counts as horizontal. A value such as 0.001 selects the
		/// vertical layout.
		/// </summary>
		public bool IsHorizontal => Angle == 0;

		public Visibility XPosVisibility
		{
			get => _xPosVisibility;
			set => SetProperty(ref _xPosVisibility, value);
		}

		public Visibility YPosVisibility
		{
			get => _yPosVisibility;
			set => SetProperty(ref _yPosVisibility, value);
		}

		public Visibility AngleVisibility
		{
			get => _angleVisibility;
			set => SetProperty(ref _angleVisibility, value);
		}

		public override void DoOnDialogOpened(IDialogParameters parameters)
		{
			// A missing or non-double parameter keeps the current value.
			if (parameters.TryGetValue(nameof(XCoord), out double xCoord))
			{
				XCoord = xCoord;
			}

			if (parameters.TryGetValue(nameof(YCoord), out double yCoord))
			{
				YCoord = yCoord;
			}

			if (parameters.TryGetValue(nameof(Angle), out double angle))
			{
				Angle = angle;
			}

			// The angle field is always hidden here. Only one coordinate stays visible: angle 0
			// hides X and shows Y, and an angle of 90 hides Y and shows X.
			AngleVisibility = Visibility.Collapsed;
			if (IsHorizontal)
			{
				XPosVisibility = Visibility.Collapsed;
			}
			else
			{
				YPosVisibility = Visibility.Collapsed;
			}
		}

		protected override void AppendResultParameters(IDialogParameters dialogParameters)
		{
			// The keys match the names read on open, so values go back unchanged when the user
			// edits nothing.
			dialogParameters.Add(nameof(XCoord), XCoord);
			dialogParameters.Add(nameof(YCoord), YCoord);
			dialogParameters.Add(nameof(Angle), Angle);
		}
	}
}
