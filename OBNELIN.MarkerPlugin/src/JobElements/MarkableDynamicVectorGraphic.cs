/*
 * Defines a job element whose content is a vector graphic imported from a file, with an option to
 * reload when the file changes. DoShowUICallback copies the view's choices into ImportSettings and
 * remembers the job element holder. BuildContent imports through the engine, updates the
 * recent-file list and, once per edit, transfers pens to that holder. During a pre-update that is
 * not a simulation, DoUpdateDynamicContent compares the file's creation time, write time and
 * SHA-256 hash with the stored values and sets IsDirty when any of them differs. BuildContent
 * clears IsDirty after an import.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.WindowsAPICodePack.Dialogs;
using Newtonsoft.Json;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Common.GUI;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;
using OBNELIN.Marker.Profile.Model;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.Importer;
using System.Security.Cryptography;


namespace OBNELIN.MarkerPlugin.JobElements
{
	[PluginMetadata("Dynamic vector graphic", "Simple dynamic vector graphic")]
	public class MarkableDynamicVectorGraphic : BaseMarkableVectorGraphic, IMarkableElementWithInputFile
    {
		#region Fields

		private ImportSettings _importSettings;
	    /// <summary>
	    /// Unit factor last chosen in the view, shown again by DoShowUI. It is kept apart because
	    /// UnitScale may also contain the user's scale factor.
	    /// </summary>
	    private double _unit;

	    /// <summary>
	    /// The stored file fingerprint. MinValue and the empty hash never match a real file, so the
	    /// first check on an existing file always sets IsDirty.
	    /// </summary>
	    private DateTime _modificationTime;
	    private DateTime _creationTime;
	    private string _fileHash;

	    /// <summary>
	    /// Holder from the last settings callback. BuildContent uses it once and then sets it to
	    /// null.
	    /// </summary>
	    private JobElementHolder _lastJobElementHolder;

	    #endregion

	    #region Properties

	    public ImportSettings ImportSettings
	    {
		    get { return _importSettings; }
		    set { _importSettings = value; }
	    }

	    public string ImportWarning { get; private set; }

	    public bool AutomaticReload
	    {
		    get { return IsDynamic; }
		    set { IsDynamic = value; }
	    }

	    /// <summary>
	    /// The path already lives in ImportSettings, so it is excluded here to avoid storing it
	    /// twice.
	    /// </summary>
	    [JsonIgnore]
	    public string FilePath
	    {
		    get { return ImportSettings.FilePath; }
		    set { ImportSettings.FilePath = value; }
	    }

	    #endregion

	    #region Constructor

	    public MarkableDynamicVectorGraphic()
	    {
		    _importSettings = new ImportSettings { UnitScale = 1000 }; // mm
		    _unit = 1000;
		    _modificationTime = DateTime.MinValue;
		    _creationTime = DateTime.MinValue;
		    _fileHash = string.Empty;
	    }
	    #endregion

		#region Methods

		public override void Initialize()
		{
			BuildContent();
		}

	    /// <summary>
	    /// After the engine import, and only if the path has a folder part, the path moves to the
	    /// front of the recent list. The list is capped at 10 entries: when an 11th path is
	    /// inserted, the entry at index 10, the oldest, is removed.
	    /// </summary>
	    private string ImportVectorGraphic(ImportSettings settings)
	    {
	    	VectorGraphicEngine.Import(settings, out var importWarning);
		    var path = Path.GetDirectoryName(settings.FilePath);
		    if (!string.IsNullOrWhiteSpace(path))
		    {
			    var configuration = ConfigurationManager.LoadConfiguration<PluginConfiguration>("Plugin", ConfigurationLevel.User) ?? new PluginConfiguration();
			    configuration.LastUsedPaths.VectorGraphic = path;
			    configuration.LastUsedPaths.VectorGraphics.Remove(settings.FilePath);
			    configuration.LastUsedPaths.VectorGraphics.Insert(0, settings.FilePath);
			    if (configuration.LastUsedPaths.VectorGraphics.Count > 10)
					configuration.LastUsedPaths.VectorGraphics.RemoveAt(10);
			    ConfigurationManager.SaveConfiguration(configuration, "Plugin", ConfigurationLevel.User);
		    }
		    _importSettings = settings;
		    return importWarning;
	    }

	    protected override void BuildContent()
	    {
		    // This early return leaves IsDirty unchanged.
		    if (ImportSettings == null || string.IsNullOrWhiteSpace(ImportSettings.FilePath))
		    {
			    Logger.Debug($"Import settings or file path not defined for rebuilding '{PluginMetadata.ShortLabel}'");
				return;
		    }

		    Logger.Debug($"Importing dynamic vector graphic '{PluginMetadata.ShortLabel}'");

			// Import 
			ImportWarning = ImportVectorGraphic(_importSettings);

		    if (_lastJobElementHolder != null)
		    {
			    // When pens are not overwritten, the holder's pen set is emptied before the
			    // transfer, but only if every pen is all-default. Name and color are nulled on a
			    // copy first so they do not count.
			    if (!ImportSettings.OverwritePens)
			    {
				    bool isDefault = true;

				    foreach (var pen in _lastJobElementHolder.MarkableConfiguration.MarkerProfile.PenSet.PenMap.Values)
				    {
					    var copy = new MarkerPen().CopyFrom(pen);
					    copy.Name = null;
					    copy.Color = null;

					    if (!copy.IsAllDefault())
					    {
						    isDefault = false;
						    break;
					    }
				    }

				    if (isDefault)
					    _lastJobElementHolder.MarkableConfiguration.MarkerProfile.PenSet.Clear();
			    }

			    _lastJobElementHolder.TransferAndResetPensFromJobElement(ImportSettings.OverwritePens);
				// Cleared so that later rebuilds, such as automatic reloads, do not repeat the pen
				// transfer.
				_lastJobElementHolder = null;
			}

		    IsDirty = false;
	    }

		/// <summary>
		/// The element runs its own change check before the engine updates its dynamic content.
		/// </summary>
		public override void UpdateDynamicContent(bool preUpdate, Guid? simulationID)
		{
			DoUpdateDynamicContent(preUpdate, simulationID);
			base.VectorGraphicEngine.UpdateDynamicContent(preUpdate, simulationID);
		}

		protected override void DoUpdateDynamicContent(bool preUpdate, Guid? simulationID)
		{
			// Checks only in the pre-update pass, and only when there is no simulation ID and a
			// path is set.
			if (!preUpdate || simulationID != null || _importSettings == null || string.IsNullOrWhiteSpace(_importSettings.FilePath))
				return;

			if (!File.Exists(_importSettings.FilePath))
			{
				Logger.Debug($"{PluginMetadata.ShortLabel}: File {_importSettings.FilePath} doesn't exit.");
				return;
			}

			var creationTime = File.GetCreationTime(_importSettings.FilePath);
			var lastWriteTime = File.GetLastWriteTime(_importSettings.FilePath);
			// Hashes the whole file on every check, so a change with unchanged timestamps is still
			// detected.
			var hash = ComputeFileHash(_importSettings.FilePath);

			if (creationTime == _creationTime && lastWriteTime == _modificationTime && hash == _fileHash)
			{
				Logger.Debug($"{PluginMetadata.ShortLabel}: File {_importSettings.FilePath} hasn't changed.");
				return;
			}

			_creationTime = creationTime;
			_modificationTime = lastWriteTime;
			_fileHash = hash;
			// The new fingerprint is stored before IsDirty is set, so the same file state is
			// reported only once.
			IsDirty = true;
		}

		protected override Control DoShowUI(JobElementHolder jobElementHolder, string id)
		{
			var configuration = ConfigurationManager.LoadConfiguration<PluginConfiguration>("Plugin", ConfigurationLevel.User) ?? new PluginConfiguration();
			var view = new MarkableVectorGraphicSettingView { AutomaticReload = AutomaticReload };
			view.Load(ImportSettings, configuration.VectorGraphic, _unit);
			return view;
		}

		protected override void DoShowUICallback(JobElementHolder jobElementHolder, PluginSettingsView settingsView)
	    {
		    if (!(settingsView.CustomSettingsView is MarkableVectorGraphicSettingView settings))
			    return;

		    var isScaled = settings.Scale;

		    ImportSettings.FilePath = settings.Path;
		    ImportSettings.Center = settings.Center;
			// ScaleSize is set only when scaling is chosen and is null otherwise.
			ImportSettings.ScaleSize = isScaled ? settings.ScaleSize : (double?)null;
		    ImportSettings.OverwritePens = settings.OverwritePens;
		    _unit = settings.Unit;
		    // With scaling on, UnitScale is just the unit factor; otherwise it is the unit factor
		    // times the user's scale. For "mm" (1000) with scale 2, the result is 2000, or 1000
		    // when scaling is on.
		    ImportSettings.UnitScale = (isScaled ? 1 : settings.UnitScale) * settings.Unit;
		    ImportSettings.FlipHorizontally = settings.FlipHorizontally;
			ImportSettings.SinglePen = settings.SinglePen;
			ImportSettings.FlipVertically = settings.FlipVertically;
			ImportSettings.ImportHiddenElements = settings.ImportHiddenElements;
		    ImportSettings.OptimizationSettings.Sort.MinimizeJumpLength = settings.SortVectors;
		    ImportSettings.OptimizationSettings.ClosePaths = settings.ClosePaths;
		    ImportSettings.OptimizationSettings.CloseGaps = settings.CloseGaps;
		    ImportSettings.OptimizationSettings.ChangeOrientation = settings.ChangeOrientation;
		    ImportSettings.OptimizationSettings.ForceZCoordinatesToZero = settings.SetZCoordinatesToZero;
		    ImportSettings.OptimizationSettings.RemoveDrills = settings.RemoveDrills;
		    ImportSettings.OptimizationSettings.RemoveDuplicates = settings.RemoveDuplicates;
		    ImportSettings.OptimizationSettings.RemoveStraightPoints = settings.RemoveStraightPoints;
		    ImportSettings.OptimizationSettings.ReplaceStraightCurvesByLines = settings.ReplaceStraightCurvesByLines;
		    ImportSettings.OptimizationSettings.ReplaceArcsByCubicCurves = settings.ReplaceArcsByCubicCurves;
		    ImportSettings.OptimizationSettings.ConcatenateStraightLines = settings.ConcatenateStraightLines;
		    ImportSettings.OptimizationSettings.ConcatenateSimilarArcs = settings.ConcatenateSimilarArcs;
		    ImportSettings.OptimizationSettings.JoinLayers = settings.JoinLayers;
		    ImportSettings.OptimizationSettings.GroupPathsByPen = settings.GroupPathsByPen;
		    ImportSettings.OptimizationSettings.JoinTouchingPaths = settings.JoinTouchingPaths;
		    AutomaticReload = settings.AutomaticReload;
		    var configuration = ConfigurationManager.LoadConfiguration<PluginConfiguration>("Plugin", ConfigurationLevel.User) ?? new PluginConfiguration();
		    configuration.VectorGraphic.OptimizationsExpanded = settings.OptimizationsExpanded;
		    ConfigurationManager.SaveConfiguration(configuration, "Plugin", ConfigurationLevel.User);
		    // The label is replaced only while it still holds the default text and a file path is
		    // set.
		    if (settingsView.SharedPluginSettingsView.ShortLabel == "Dynamic vector graphic" && !string.IsNullOrWhiteSpace(ImportSettings.FilePath))
			    settingsView.SharedPluginSettingsView.ShortLabel = settings.VectorGraphicName;
		    // Tolerances are copied from the shared user configuration on every callback.
		    var tolerances = (ConfigurationManager.LoadConfiguration<SharedConfiguration>("Shared", ConfigurationLevel.User) ?? new SharedConfiguration()).Tolerances;
		    ImportSettings.OptimizationSettings.TolerancesLocation = tolerances.Location;
		    ImportSettings.OptimizationSettings.Sort.TolerancesSort = tolerances.Sort;
		    ImportSettings.OptimizationSettings.TolerancesCollinearityDistance = tolerances.CollinearityDistance;
		    ImportSettings.OptimizationSettings.TolerancesNumOfPoints = tolerances.NumOfPoints;
		    _lastJobElementHolder = jobElementHolder;
	    }

	    /// <summary>
	    /// Returns the hash as lowercase hex with no dashes; the bytes 0xAB 0x01 become "ab01".
	    /// </summary>
	    private static string ComputeFileHash(string filePath)
	    {
		    using (var stream = File.OpenRead(filePath))
		    using (var sha256 = SHA256.Create())
		    {
			    var hash = sha256.ComputeHash(stream);
			    return BitConverter.ToString(hash).Replace("-", "").ToLower();
		    }
	    }

		#endregion
    }
}
