/*
 * Prepares and runs a settings restore from a zip supplied in the dialog parameters. On opening,
 * the archive's entry names switch on the matching category flags, and its VERSION entry is
 * compared with the running application's version. The flags start false, so only categories
 * present in the archive appear selected. Running action index 0 hands the whole archive to the
 * configuration service, lists any files it could not put back, then publishes a notification and
 * a restart event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Prism.Services.Dialogs;
using OBNELIN.Marker.GUI.Common.Events;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.Marker.GUI.Common.Properties;
using OBNELIN.Marker.GUI.Common.Services;
using OBNELIN.Marker.GUI.Events;
using slf4net;

namespace OBNELIN.Marker.GUI.Main.ViewModels {
	public class ImportSettingsViewModel : ImportExportSettingsViewModel {
		private readonly IConfigurationImportExportService _configurationImportExportService;
		private readonly Prism.Events.IEventAggregator _eventAggregator;
		private readonly ObrotorDialogService _dialogService;
		private readonly ILogger _logger;

		public ImportSettingsViewModel(IConfigurationImportExportService configurationImportExportService, Prism.Events.IEventAggregator eventAggregator, ObrotorDialogService dialogService, ILogger logger) {
			_configurationImportExportService = configurationImportExportService;
			_eventAggregator = eventAggregator;
			_dialogService = dialogService;
			_logger = logger;
		}

		/// <summary>
		/// Set only after the archive opens, so it stays null if ZipFile.Open throws.
		/// </summary>
		public FileInfo? File { get; set; }
		/// <summary>
		/// False when the archive comes from a newer version. Import still proceeds, and a warning
		/// is logged.
		/// </summary>
		public bool VersionIsAtLeastImportVersion { get; set; }

		public override void DoOnDialogOpened(IDialogParameters parameters) {
			if(!parameters.TryGetValue("File", out FileInfo? file))
				throw new ApplicationException("No filename provided to import settings from!");
			using(var archive = ZipFile.Open(file.FullName, ZipArchiveMode.Read)) {
				SetPropertiesFromFiles(archive.Entries.Select(e => e.FullName).ToList());
				File = file;
				// SingleOrDefault throws if two entries are named VERSION. A missing entry gives
				// null, which the check turns into an exception.
				VersionIsAtLeastImportVersion = VersionIsAtLeastImportedVersion(archive.Entries.SingleOrDefault(e => e.FullName == "VERSION"));
			}

			// Reached only when the parameter, archive and version checks all succeed.
			base.DoOnDialogOpened(parameters);
		}

		protected override Task<bool> DoAction() {
			if(SelectedActionIndex == 0) {
				// File is non-null only if the dialog was opened. The flags are not passed, so the
				// service receives the whole archive.
				var notImportedFiles = _configurationImportExportService.ImportSettings(File!);
				if(notImportedFiles.Any())
					_dialogService.ShowMessage(GUIResources.Warning, GUIResources.Filesnotrestoredtooriginallocation + "\n\n" + string.Join("\n", notImportedFiles));
				_eventAggregator.GetEvent<AddNotificationEvent>().Publish(new Common.StatusBarNotification { Message = GUIResources.Settingsimported });
				// The restart event is published whether or not some files failed to restore.
				_eventAggregator.GetEvent<RestartObrotorEvent>().Publish();
			}

			return base.DoAction();
		}

		/// <summary>
		/// Matches entry names exactly and case-sensitively, with forward slashes. Any unrecognised
		/// entry turns on the correction-file flag. Flags are only ever set to true here, never
		/// reset.
		/// </summary>
		private void SetPropertiesFromFiles(IReadOnlyCollection<string> configFiles) {
			foreach(var configFile in configFiles) {
				switch(configFile) {
					case @"user/Layout.xml":
					case @"user/JobElementDirectory.json":
						ExportUserUiLayout = true;
						break;
					case @"user/Gui.json":
					case @"user/Shared.json":
					case @"user/System.json":
						ExportUserPreferences = true;
						break;
					case @"user/Plugin.json":
						ExportUserImportPresetsAndHistory = true;
						break;
					case @"system/JobElementTemplates.json":
						ExportSystemUiLayout = true;
						break;
					case @"system/Gui.json":
					case @"system/Shared.json":				
					case @"system/System.json":
						ExportSystemPreferences = true;
						break;
					case @"system/ActiveDevicesView.json":		
					case @"system/Devices.json":				
					case @"system/DeviceDirectory.json":
						ExportSystemDevices = true;
						break;
					case @"system/Up.dat":
					case @"system/RemoteInterface.json":
						ExportSystemPermissions = true;
						break;
					case @"system/WorkspaceConfiguration.json":
						ExportSystemJobPresets = true;
						break;
					case @"system/StandAlone.json":
						ExportSystemStandaloneSettings = true;
						break;
					// Skipped explicitly so the version marker does not count as a correction
					// file.
					case @"VERSION":
						break;
					default:
						ExportSystemCorrectionFiles = true;
						break;
				}
			}
		}

		private bool VersionIsAtLeastImportedVersion(ZipArchiveEntry versionEntry) {
			if(versionEntry == null) {
				throw new ApplicationException($"Trying to restore settings from an invalid backup file! Version information missing.");
			}

			using var reader = new StreamReader(versionEntry.Open());
			// The entry's whole text must parse as a Version, e.g. "2.1.0". Anything else makes
			// the backup invalid.
			if(!Version.TryParse(reader.ReadToEnd(), out var importVersion)) {
				throw new ApplicationException($"Trying to restore settings from an invalid backup file! Version information missing or invalid.");
			}
			// When the entry assembly or its version is unavailable, the result is null and the
			// check passes.
			var currentVersion = Assembly.GetEntryAssembly()?.GetName().Version;
			var versionIsOk = currentVersion == null || currentVersion >= importVersion;
			if(!versionIsOk)
				_logger.Warn($"Importing settings from version {importVersion} while current version is {currentVersion}");
			return versionIsOk;
		}
	}
}
