/*
 * Holds the ten category flags that both settings dialogs bind to. Each setter goes through
 * SetProperty, so bound views are notified when a value changes. The export dialog reads the flags
 * to choose which files go into the archive. The import dialog sets them from the entry names it
 * finds.
 */
using OBNELIN.Marker.GUI.Common.Interactivity;

namespace OBNELIN.Marker.GUI.Main.ViewModels {
	/// <summary>
	/// Abstract, so it is used only through the export and import view models.
	/// </summary>
	public abstract class ImportExportSettingsViewModel : BaseDialogAwareViewModel {
		private bool _exportSystemPreferences;
		public bool ExportSystemPreferences {
			get => _exportSystemPreferences;
			set => SetProperty(ref _exportSystemPreferences, value);
		}

		private bool _exportSystemUiLayout;
		public bool ExportSystemUiLayout {
			get => _exportSystemUiLayout;
			set => SetProperty(ref _exportSystemUiLayout, value);
		}

		private bool _exportSystemPermissions;
		public bool ExportSystemPermissions {
			get => _exportSystemPermissions;
			set => SetProperty(ref _exportSystemPermissions, value);
		}

		private bool _exportSystemDevices;
		public bool ExportSystemDevices {
			get => _exportSystemDevices;
			set => SetProperty(ref _exportSystemDevices, value);
		}

		private bool _exportSystemJobPresets;
		public bool ExportSystemJobPresets {
			get => _exportSystemJobPresets;
			set => SetProperty(ref _exportSystemJobPresets, value);
		}

		private bool _exportUserPreferences;
		public bool ExportUserPreferences {
			get => _exportUserPreferences;
			set => SetProperty(ref _exportUserPreferences, value);
		}

		private bool _exportUserUiLayout;
		public bool ExportUserUiLayout {
			get => _exportUserUiLayout;
			set => SetProperty(ref _exportUserUiLayout, value);
		}

		private bool _exportUserImportPresetsAndHistory;
		public bool ExportUserImportPresetsAndHistory {
			get => _exportUserImportPresetsAndHistory;
			set => SetProperty(ref _exportUserImportPresetsAndHistory, value);
		}

		/// <summary>
		/// Covers every file path outside the fixed configuration names, including device
		/// calibration and correction files.
		/// </summary>
		private bool _exportSystemCorrectionFiles;
		public bool ExportSystemCorrectionFiles {
			get => _exportSystemCorrectionFiles;
			set => SetProperty(ref _exportSystemCorrectionFiles, value);
		}
		
		private bool _exportSystemStandaloneSettings;
		public bool ExportSystemStandaloneSettings {
			get => _exportSystemStandaloneSettings;
			set => SetProperty(ref _exportSystemStandaloneSettings, value);
		}
	}
}
