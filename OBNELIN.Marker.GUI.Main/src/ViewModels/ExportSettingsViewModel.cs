/*
 * Writes a zip of selected settings when the dialog's action index is 0. The inherited flags, all
 * turned on in the constructor, decide which user and system configuration names are passed to the
 * configuration service. When correction files are selected, the file paths named by laser and
 * scan-head controllers are also collected. Paths outside the C: root or inside the user profile
 * are listed in a confirmation dialog first, and declining stops the export. After the save dialog
 * returns a path, the service writes the archive and a status-bar notification is published.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Prism.Services.Dialogs;
using OBNELIN.Marker.Device.LaserController;
using OBNELIN.Marker.Device.ScanHead;
using OBNELIN.Marker.GUI.Common.Events;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.Marker.GUI.Common.Properties;
using OBNELIN.Marker.GUI.Common.Services;
using OBNELIN.Marker.GUI.Plugin.Services;

namespace OBNELIN.Marker.GUI.Main.ViewModels {
	public class ExportSettingsViewModel : ImportExportSettingsViewModel {
		private readonly IConfigurationImportExportService _configurationImportExportService;
		private readonly ObrotorDialogService _dialogService;
		private readonly Prism.Events.IEventAggregator _eventAggregator;
		private readonly DeviceControllerService _deviceControllerService;

		/// <summary>
		/// Every category starts selected, so an untouched dialog exports everything it can.
		/// </summary>
		public ExportSettingsViewModel(IConfigurationImportExportService configurationImportExportService, ObrotorDialogService dialogService, Prism.Events.IEventAggregator eventAggregator, DeviceControllerService deviceControllerService) {
			_configurationImportExportService = configurationImportExportService;
			_dialogService = dialogService;
			_eventAggregator = eventAggregator;
			_deviceControllerService = deviceControllerService;

			ExportUserUiLayout = true;
			ExportUserPreferences = true;
			ExportUserImportPresetsAndHistory = true;
			ExportSystemUiLayout = true;
			ExportSystemJobPresets = true;
			ExportSystemPermissions = true;
			ExportSystemDevices = true;
			ExportSystemPreferences = true;
			ExportSystemCorrectionFiles = true;
			ExportSystemStandaloneSettings = true;
		}

		protected override Task<bool> DoAction() {
			// Any index other than 0 skips the export and runs only the base action.
			if(SelectedActionIndex != 0) {
				return base.DoAction();
			}

			// With the flag off this stays empty, so neither the warning nor the service sees any
			// device file paths.
			var otherFiles = ExportSystemCorrectionFiles ? OtherFiles() : Array.Empty<string>();
			// A path is listed when its root is not exactly "C:\", e.g. "D:\cal.txt", or when it
			// lies under the user profile, e.g. a file below the profile folder on C:.
			var fileToRoot = otherFiles.Where(f => Path.GetPathRoot(f) != @"C:\" || IsSubfolderOfUsers(f)).ToList();
			if(fileToRoot.Any()) {
				var exportConfirmed = _dialogService.ShowConfirmationDialog(
					GUIResources.Warning,
					GUIResources.Exportingfilesfromuserornetworkfolders + "\n\n" + string.Join("\n", fileToRoot)
				);
				// Declining returns true without running the base action or writing anything.
				if(!exportConfirmed)
					return Task.FromResult(true);
			}
			// The default name carries a second-resolution timestamp, e.g.
			// OBROTORSettings_20240131154500, so repeated exports do not overwrite each other.
			var fileName = "OBROTORSettings_" + DateTime.Now.ToString(@"yyyyMMddHHmmss");
			var exportFile = _dialogService.ShowSaveFileDialog(GUIResources.Exportsettings, fileName, ".zip", "", "OBROTOR Settings|*.zip");

			// A null or empty path means the save dialog gave no target, so nothing is written and
			// no notification is sent.
			if(string.IsNullOrEmpty(exportFile))
				return Task.FromResult(false);

			// Correction files are passed only when the ExportSystemCorrectionFiles flag is set.
			_configurationImportExportService.ExportSettings(new FileInfo(exportFile), UserConfigsToExport(), SystemConfigsToExport(), otherFiles);
			// Published only after ExportSettings returns, so an exception from the service means
			// no notification.
			_eventAggregator.GetEvent<AddNotificationEvent>().Publish(new Common.StatusBarNotification { Message = GUIResources.Settingsexported });

			return base.DoAction();
		}

		/// <summary>
		/// Joins the three lists in a fixed order, calibration then laser correction then
		/// scan-head, with no de-duplication. For example, lengths 2, 1 and 3 give a 6-element
		/// array with scan-head paths at indices 3 to 5.
		/// </summary>
		private string[] OtherFiles() {
			var laserCalibrationFiles = LaserCalibrationFiles();
			var laserCorrectionFiles = LaserCorrectionFiles();
			var scanHeadCorrectionFiles = ScanHeadCorrectionFiles();
			var index = 0;
			var combinedFiles = new string[laserCalibrationFiles.Length + laserCorrectionFiles.Length + scanHeadCorrectionFiles.Length];

			// Each copy writes at the running index, which then advances by that list's length so
			// the next list lands directly after it.
			ReadOnlySpan<string> s = laserCalibrationFiles;
			s.CopyTo(combinedFiles.AsSpan().Slice(index, s.Length));
			index += s.Length;
			ReadOnlySpan<string> t = laserCorrectionFiles;
			t.CopyTo(combinedFiles.AsSpan().Slice(index, t.Length));
			index += t.Length;
			ReadOnlySpan<string> u = scanHeadCorrectionFiles;
			u.CopyTo(combinedFiles.AsSpan().Slice(index, u.Length));
			index += u.Length;

			return combinedFiles;
		}

		/// <summary>
		/// Walks the controllers of every group, keeps only laser controllers, and takes each
		/// profile's calibration path, dropping null or empty entries.
		/// </summary>
		private string[] LaserCalibrationFiles() => _deviceControllerService
			.AllDeviceControllerViewModels
			.SelectMany(d => d.DeviceControllerViewModels)
			.Select(d => d.DeviceController)
			.OfType<BaseLaserController>()
			.Select(l => l.LaserProfile.PowerCalibrationFile)
			.Where(s => !string.IsNullOrEmpty(s))
			.ToArray();

		private string[] LaserCorrectionFiles() => _deviceControllerService
			.AllDeviceControllerViewModels
			.SelectMany(d => d.DeviceControllerViewModels)
			.Select(d => d.DeviceController)
			.OfType<BaseLaserController>()
			.Select(l => l.LaserProfile.PowerCorrectionFile)
			.Where(s => !string.IsNullOrEmpty(s))
			.ToArray();

		/// <summary>
		/// Each scan head can contribute zero or more paths, which SelectMany flattens into one
		/// list.
		/// </summary>
		private string[] ScanHeadCorrectionFiles() => _deviceControllerService
			.AllDeviceControllerViewModels
			.SelectMany(d => d.DeviceControllerViewModels)
			.Select(d => d.DeviceController)
			.OfType<BaseScanHead>()
			.SelectMany(scanHead => scanHead.CorrectionFiles)
			.Where(s => !string.IsNullOrEmpty(s))
			.ToArray();

		/// <summary>
		/// Returns bare file names rather than paths, and returns an empty array when no user flag
		/// is set.
		/// </summary>
		private string[] UserConfigsToExport() {
			var filesToExport = new List<string>();

			if(ExportUserUiLayout) {
				filesToExport.AddRange(new[] { "Layout.xml", "JobElementDirectory.json" });
			}

			if(ExportUserPreferences) {
				// These are the same names as the system preferences; which list a name arrives in
				// is what tells the service apart.
				filesToExport.AddRange(new[] { "Gui.json", "Shared.json", "System.json" });
			}

			if(ExportUserImportPresetsAndHistory) {
				filesToExport.Add("Plugin.json");
			}

			return filesToExport.ToArray();
		}

		private string[] SystemConfigsToExport() {
			var filesToExport = new List<string>();

			if(ExportSystemUiLayout) {
				filesToExport.Add("JobElementTemplates.json");
			}

			if(ExportSystemPreferences) {
				filesToExport.AddRange(new[] { "Gui.json", "Shared.json", "System.json" });
			}

			if(ExportSystemDevices) {
				filesToExport.AddRange(new[] { "ActiveDevicesView.json", "Devices.json", "DeviceDirectory.json" });
			}

			if(ExportSystemPermissions) {
				filesToExport.AddRange(new[] { "Up.dat", "RemoteInterface.json" });
			}

			if(ExportSystemJobPresets) {
				filesToExport.Add("WorkspaceConfiguration.json");
			}
			
			if(ExportSystemStandaloneSettings) {
				filesToExport.Add("StandAlone.json");
			}

			return filesToExport.ToArray();
		}

		/// <summary>
		/// GetFullPath resolves a relative path against the current directory before a prefix match
		/// that ignores case.
		/// </summary>
		private static bool IsSubfolderOfUsers(string filePath) {
			var userProfilePath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
			var fullFilePath = Path.GetFullPath(filePath);
			return fullFilePath.StartsWith(userProfilePath, StringComparison.OrdinalIgnoreCase);
		}

	}
}
