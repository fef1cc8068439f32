using System;
using System.IO;
using System.IO.Compression;

namespace OBNELIN.ScanfieldManager
{
	/// <summary>
	/// Process-wide holder of folder and file paths; the first read of Instance creates every
	/// folder except Debug.
	/// </summary>
	public sealed class SystemIO
	{
		private static SystemIO _instance;
		public static SystemIO Instance
		{
			get
            {
				if (_instance == null) _instance = new SystemIO();
				return _instance;
            }
		}

		private const string _databaseFileName      = "CalibrationDatabase.db";
		private const string _devicesFileName       = "Devices.json";
		private const string _workspaceFileName     = "WorkspaceConfiguration.json";

		private const string _configurationsName    = "Configurations";
		private const string _logsName              = "Logs";
		private const string _debugName             = "Debug";

		private string _debugDirectory;

		// this directory contains the database and config data
		public string SystemDirectory        { get; private set; }

		// this directory contains client data, such as the UserSettings
		public string ApplicationDirectory   { get; private set; }

		// the directory containing client & calibration configurations
		public string ConfigurationDirectory { get; private set; }

		// the directory containing log messages
		public string LogDirectory           { get; private set; } 

		// the directory containing debugging stuff (such as debug view output)
		public string DebugDirectory
        {
			get
            {
				if (!Directory.Exists(_debugDirectory)) Directory.CreateDirectory(_debugDirectory);
				return _debugDirectory;
            }
			private set => _debugDirectory = value;
        }

		// the path to the database file
		public string DatabaseFile { get; private set; }

		// the path to the device config file (containing SFC3 information)
		public string DevicesFile  { get; private set; }

		// the path to the workspace config file
		public string WorkspaceConfigurationFile { get; private set; }

		private readonly string _company = "OBNELIN";
		private readonly string _product = "ScanfieldManager";

		private SystemIO()
        {
			// CommonApplicationData is shared by all users and holds the database and
			// configurations; LocalApplicationData is per user.
			string commonData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
			string localData  = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
			
			SystemDirectory        = Path.Combine(commonData, _company, _product);
			ApplicationDirectory   = Path.Combine(localData,  _company, _product);
			ConfigurationDirectory = Path.Combine(SystemDirectory, _configurationsName);
			LogDirectory		   = Path.Combine(SystemDirectory, _logsName);
			// This only stores the path; the Debug folder is created on the first read of
			// DebugDirectory, not here.
			DebugDirectory         = Path.Combine(SystemDirectory, _debugName);
			DatabaseFile           = Path.Combine(SystemDirectory, _databaseFileName);
			DevicesFile            = Path.Combine(ConfigurationDirectory, _devicesFileName);
			WorkspaceConfigurationFile = Path.Combine(ConfigurationDirectory, _workspaceFileName);

			// CreateDirectory does nothing for an existing folder and creates missing parents, so
			// repeated starts need no existence checks.
			Directory.CreateDirectory(SystemDirectory);
			Directory.CreateDirectory(ApplicationDirectory);
			Directory.CreateDirectory(ConfigurationDirectory);
			Directory.CreateDirectory(LogDirectory);
		}

		/// <summary>
		/// Throws if the devices file has never been saved or imported.
		/// </summary>
		public string LoadDeviceConfiguration()
        {
			return File.ReadAllText(DevicesFile);
        }

		public void SaveDeviceConfiguration(string devices)
        {
			File.WriteAllText(DevicesFile, devices);
        }

		/// <summary>
		/// Copies the file as text. The writer is disposed when the method returns, which flushes
		/// it into the entry before the next entry is created.
		/// </summary>
		private static void CreateZipEntry(ZipArchive archive, string entryName, string readFromPath)
        {
			ZipArchiveEntry entry = archive.CreateEntry(entryName);
			using StreamReader reader = new StreamReader(readFromPath);
			using StreamWriter writer = new StreamWriter(entry.Open());

			writer.Write(reader.ReadToEnd());
        }

		private static void ReadZipEntry(ZipArchive archive, string entryName, string writeToPath)
		{
			ZipArchiveEntry entry = archive.GetEntry(entryName);
			using StreamReader reader = new StreamReader(entry.Open());
			using StreamWriter writer = new StreamWriter(writeToPath);

			writer.Write(reader.ReadToEnd());
		}

		// export the configuration to a zip file
		public void ExportConfigurationZip(string exportPath)
        {
			using FileStream stream = new FileStream(exportPath, FileMode.Create);
			using ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Update);
			// FileMode.Create truncates an existing file, and Update mode needs the read-write
			// stream this FileStream constructor opens. The archive is written out when it is
			// disposed, before the stream. Entry names are the bare file names that import looks
			// up.
			CreateZipEntry(archive, _devicesFileName, DevicesFile);
			CreateZipEntry(archive, _workspaceFileName, WorkspaceConfigurationFile);
		}

		// import the configuration from a zip file
		public void ImportConfigurationZip(string importPath)
        {
			using ZipArchive archive = ZipFile.Open(importPath, ZipArchiveMode.Read);
			// Both entries must exist, because GetEntry returns null for a missing name. The
			// devices file is replaced before the workspace entry is read, so a failure on the
			// second entry leaves a new devices file beside the old workspace file.
			ReadZipEntry(archive, _devicesFileName, DevicesFile);
			ReadZipEntry(archive, _workspaceFileName, WorkspaceConfigurationFile);
		}

		// --------------------------------------------------------------------------------------------
		// Obrotor stuff
		// --------------------------------------------------------------------------------------------

		private const string _obrotorProductName = "OBROTOR";

		/// <summary>
		/// Get the company wide Obrotor directory
		/// </summary>
		/// <returns>The common data directory of Obrotor</returns>
		public string GetObrotorPath()
        {
			string commonFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
			return Path.Combine(commonFolder, _company, _obrotorProductName);
		}

		/// <summary>
		/// Get the path to the device configuration file of Obrotor
		/// </summary>
		/// <returns>The file path of the device configuration file inside Obrotors common data directory.</returns>
		public string GetObrotorDevicePath()
		{
			return Path.Combine(GetObrotorPath(), _configurationsName, _devicesFileName);
		}

		/// <summary>
		/// Get the path to the workspace configuration file of Obrotor
		/// </summary>
		/// <returns>The file path of the workspace configuration file inside Obrotors common data directory.</returns>
		public string GetObrotorWorkspacePath()
        {
			return Path.Combine(GetObrotorPath(), _configurationsName, _workspaceFileName);
		}

		/// <summary>
		/// Check if there is a Obrotor installation present
		/// </summary>
		/// <returns>True if there is a device and workspace config in the Obrotor installation folder.</returns>
		public bool ObrotorInstallationExists()
        {
			// Same company folder and Configurations layout as this product. The install only
			// counts when both config files exist.
			return 
				Directory.Exists(GetObrotorPath())    &&
				File.Exists(GetObrotorDevicePath())   &&
				File.Exists(GetObrotorWorkspacePath());
        }
	}
}
