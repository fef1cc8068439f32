/*
 * Bindable settings view for a mark-on-the-fly profile that uses itself as DataContext.
 * SetMotfProfile copies a profile into the properties and passes the primary and secondary decoder
 * settings to the MainEncoder and CompensationEncoder child views. GetMotfProfile builds a new
 * profile from the current values. Setting Client passes the client to both encoders and reads the
 * pending part count from the controller. MainEncoderID0 keeps the two encoders on different IDs,
 * 0 and 1. Dispose disposes the encoders.
 */
using System.Windows;
using GlmSharp;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.Configuration;
using OBNELIN.Shared.GUI;
using OBNELIN.SPICE3.ClientLib;

namespace OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3
{
	/// <summary>
	/// Interaction logic for SPICE3MotfSettingsView.xaml
	/// </summary>
	public partial class SPICE3MotfSettingsView : BaseBindableView, System.IDisposable
	{
		public double PartDistance { get => _partDistance; set => SetProperty(ref _partDistance, value); }
		public bool EnableDebounce { get => _enableDebounce; set => SetProperty(ref _enableDebounce, value); }
		public double DebounceTime { get => _debounceTime; set => SetProperty(ref _debounceTime, value); }
		public bool EnableSuppression { get => _enableSuppression; set => SetProperty(ref _enableSuppression, value); }
		public double SuppressionDistance { get => _suppressionDistance; set => SetProperty(ref _suppressionDistance, value); }
		public double ResponseTime { get => _responseTime; set => SetProperty(ref _responseTime, value); }
		public double ResetSpeed { get => _resetSpeed; set => SetProperty(ref _resetSpeed, value); }
		/// <summary>
		/// Read from the controller through OnRefreshPendingParts and not saved by GetMotfProfile.
		/// </summary>
		public int PendingParts { get => _pendingParts; set => SetProperty(ref _pendingParts, value); }
		public dvec3 Offset { get => _offset; set => SetProperty(ref _offset, value); }
		public double FieldMargin { get => _fieldMargin; set => SetProperty(ref _fieldMargin, value); }
		public double MinimumEndlessMotfSpeedScale { get => _minimumEndlessMotfSpeedScale; set => SetProperty(ref _minimumEndlessMotfSpeedScale, value); }
		public double MaximumEndlessMotfSpeedScale { get => _maximumEndlessMotfSpeedScale; set => SetProperty(ref _maximumEndlessMotfSpeedScale, value); }

		private bool _mainEncoderID0;
		public bool MainEncoderID0
		{
			get => _mainEncoderID0;
			set
			{
				SetProperty(ref _mainEncoderID0, value);
				// The IDs are assigned even when SetProperty sees no change. True gives the main
				// encoder 0 and the compensation encoder 1; false swaps them.
				CompensationEncoder.ID = _mainEncoderID0 ? 1 : 0;
				MainEncoder.ID = _mainEncoderID0 ? 0 : 1;
			}
		}

		private ClientAPI _client;
		private double _partDistance;
		private bool _enableDebounce;
		private double _debounceTime;
		private bool _enableSuppression;
		private double _suppressionDistance;
		private double _responseTime;
		private dvec3 _offset;
		private int _pendingParts;
		private double _fieldMargin;
		private double _resetSpeed;
		private double _minimumEndlessMotfSpeedScale;
		private double _maximumEndlessMotfSpeedScale;

		public ClientAPI Client
		{
			get => _client;
			set
			{
				_client = value;
				MainEncoder.Client = value;
				CompensationEncoder.Client = value;
				OnRefreshPendingParts();
			}
		}

		public SPICE3MotfSettingsView()
		{
            Offset = dvec3.Zero;
			DataContext = this;
			InitializeComponent();
			// Set after InitializeComponent because the setter writes to MainEncoder and
			// CompensationEncoder.
			MainEncoderID0 = true;
		}

		public void SetMotfProfile(MarkOnTheFlyProfile markOnTheFlyProfile)
		{
			// A null profile loads the defaults of a new MarkOnTheFlyProfile.
			if (markOnTheFlyProfile == null)
				markOnTheFlyProfile = new MarkOnTheFlyProfile();

			DebounceTime = markOnTheFlyProfile.DebounceTime;
			EnableDebounce = markOnTheFlyProfile.EnableDebounce;
			EnableSuppression = markOnTheFlyProfile.EnableSuppression;
			Offset = markOnTheFlyProfile.Offset;
			FieldMargin = markOnTheFlyProfile.Margin;
			PartDistance = markOnTheFlyProfile.PartDistance;
			SuppressionDistance = markOnTheFlyProfile.SuppressionDistance;
			MainEncoder.SetConfig(markOnTheFlyProfile.PrimaryMotfDecoder);
			CompensationEncoder.SetConfig(markOnTheFlyProfile.SecondaryMotfDecoder);
			ResponseTime = markOnTheFlyProfile.ResponseTime;
			ResetSpeed = markOnTheFlyProfile.ResetSpeed;
			// Runs after both SetConfig calls, so the two encoder IDs follow the primary decoder's
			// ModuleId: 0 for main and 1 for compensation when it is 0, and swapped otherwise.
			MainEncoderID0 = markOnTheFlyProfile.PrimaryMotfDecoder.ModuleId == 0;
			MinimumEndlessMotfSpeedScale = markOnTheFlyProfile.MinimumEndlessMotfSpeedScale;
			MaximumEndlessMotfSpeedScale = markOnTheFlyProfile.MaximumEndlessMotfSpeedScale;
		}

		public MarkOnTheFlyProfile GetMotfProfile() => new MarkOnTheFlyProfile
		{
			DebounceTime = DebounceTime,
			EnableDebounce = EnableDebounce,
			EnableSuppression = EnableSuppression,
			Offset = Offset,
			Margin = FieldMargin,
			PartDistance = PartDistance,
			PrimaryMotfDecoder = MainEncoder.GetProfile(),
			SecondaryMotfDecoder = CompensationEncoder.GetProfile(),
			SuppressionDistance = SuppressionDistance,
			ResponseTime = ResponseTime,
			ResetSpeed = ResetSpeed,
			MinimumEndlessMotfSpeedScale = MinimumEndlessMotfSpeedScale,
			MaximumEndlessMotfSpeedScale = MaximumEndlessMotfSpeedScale
		};

		/// <summary>
		/// Shows 0 without a client. The optional parameters let it also serve as a routed event
		/// handler, for example a refresh button.
		/// </summary>
		public void OnRefreshPendingParts(object sender = null, RoutedEventArgs e = null) => PendingParts = _client?.Motf.GetPendingParts() ?? 0;

        #region IDisposable

        public void Dispose()
		{
			// The null checks skip encoders that were never created.
			MainEncoder?.Dispose();
            CompensationEncoder?.Dispose();
		}

        #endregion

    }
}
