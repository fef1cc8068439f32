/*
 * A marking job element keeps one set of vector graphic import settings. The constructor fills
 * those settings from the stored plugin configuration. When the settings dialog closes, the
 * callback builds new settings from the view and adds the shared tolerances. It then imports
 * through the vector graphic engine, records the file in a recent-files list of at most ten
 * entries, and hands the pens over to the job element holder. Each method that reads the plugin
 * configuration loads it afresh under the "Plugin" key and falls back to a new default object when
 * the load returns null.
 */
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.JobElement.GUI;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;
using OBNELIN.Marker.VectorGraphicElement;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace OBNELIN.MarkerPlugin.JobElements
{
    [PluginMetadata("Vector graphic", "Simple persistent vector graphic", @"D:\Git\Obrotor\OBNELIN.Marker\OBNELIN.MarkerPlugin\JobElements\MarkableVectorGraphic.cs")]
    public class MarkableVectorGraphic : BaseMarkablePersistentVectorGraphic
    {
        #region Members

        /// <summary>
        /// Set from configuration in the constructor and replaced by every ImportVectorGraphic
        /// call, then read back by DoShowUI and GetImportSettings. LoadImportSettings sets no
        /// FilePath, TextAsVectors or tolerances, so before the first import those keep the
        /// ImportSettings defaults.
        /// </summary>
        private ImportSettings _importSettings;

        #endregion

        // Constructor
        public MarkableVectorGraphic()
        {
            // Load default settings for import
            LoadImportSettings();
        }

        /// <summary>
        /// Initialize only calls BuildContent, which here writes a debug log line.
        /// </summary>
        public override void Initialize()
        {
            BuildContent();
        }

        // Load config default import settings
        private void LoadImportSettings()
        {
            PluginConfiguration configuration = ConfigurationManager.LoadConfiguration<PluginConfiguration>("Plugin") ?? new PluginConfiguration();
            // Vector graphic
            bool scaleEnabled = configuration.VectorGraphic.ScaleToSize;
            // When ScaleToSize is on, ScaleSize carries the target size and UnitScale is fixed at
            // 1. Otherwise ScaleSize is null and UnitScale is the product of UnitScale and Unit,
            // e.g. 2 and 10 give 20. Sorting here also takes ByDirection and SortDirection from
            // configuration.
            _importSettings = new ImportSettings
            {
                // Basic
                ScaleSize = (scaleEnabled ? (double?)configuration.VectorGraphic.ScaleSize : null),
                UnitScale = (scaleEnabled ? 1 : (configuration.VectorGraphic.UnitScale * configuration.VectorGraphic.Unit)),
                Center = configuration.VectorGraphic.Center,
                ZAlignment = configuration.VectorGraphic.ZAlignment,
                ZReference = configuration.VectorGraphic.ZReference,
                FlipHorizontally = configuration.VectorGraphic.FlipHorizontally,
                FlipVertically = configuration.VectorGraphic.FlipVertically,
                FlipZ = configuration.VectorGraphic.FlipZ,
                ImportHiddenElements = configuration.VectorGraphic.ImportHiddenElements,
                // Advanced
                OverwritePens = configuration.VectorGraphic.OverwritePens,
                SinglePen = configuration.VectorGraphic.SinglePen,
                // Others
                OptimizationSettings =
                {
                    // Sorting
                    Sort =
                    {
                        MinimizeJumpLength = configuration.VectorGraphic.SortVectors,
                        ByDirection = configuration.VectorGraphic.SortVectorsByDirection,
                        SortDirection = configuration.VectorGraphic.SortDirection
                    },
                    ClosePaths = configuration.VectorGraphic.ClosePaths,
                    CloseGaps = configuration.VectorGraphic.CloseGaps,
                    ChangeOrientation = configuration.VectorGraphic.ChangeOrientation,
                    ForceZCoordinatesToZero = configuration.VectorGraphic.SetZCoordinatesToZero,
                    RemoveDrills = configuration.VectorGraphic.RemoveDrills,
                    RemoveDuplicates = configuration.VectorGraphic.RemoveDuplicates,
                    RemoveStraightPoints = configuration.VectorGraphic.RemoveStraightPoints,
                    ReplaceStraightCurvesByLines = configuration.VectorGraphic.ReplaceStraightCurvesByLines,
                    ReplaceArcsByCubicCurves = configuration.VectorGraphic.ReplaceArcsByCubicCurves,
                    ConcatenateStraightLines = configuration.VectorGraphic.ConcatenateStraightLines,
                    ConcatenateSimilarArcs = configuration.VectorGraphic.ConcatenateSimilarArcs,
                    JoinLayers = configuration.VectorGraphic.JoinLayers,
                    GroupPathsByPen = configuration.VectorGraphic.GroupPathsByPen,
                    JoinTouchingPaths = configuration.VectorGraphic.JoinTouchingPaths
                }
            };
        }

        // Imports a vector graphic from a file and adds them as content for this marking element
        public override string ImportVectorGraphic(ImportSettings settings)
        {
            // Perform import
            string warning;
            // Any warning text from the engine is returned to the caller. If Import throws, the
            // recent-files update below does not run.
            VectorGraphicEngine.Import(settings, out warning);
            // Save settings
            string path = System.IO.Path.GetDirectoryName(settings.FilePath);
            // GetDirectoryName gives an empty string for a bare file name and null for a null or
            // root path, so the recent-files update is skipped in those cases.
            if (!string.IsNullOrWhiteSpace(path))
            {
                // Update shared paths for most recently used vector files.
                PluginConfiguration configuration = ConfigurationManager.LoadConfiguration<PluginConfiguration>("Plugin") ?? new PluginConfiguration();

                lock (configuration)
                {
                    configuration.LastUsedPaths.VectorGraphic = path;
                    // Removing before inserting at the front moves an already listed file to the
                    // top instead of duplicating it, e.g. [a, b, c] with b imported becomes [b, a,
                    // c].
                    configuration.LastUsedPaths.VectorGraphics.Remove(settings.FilePath);
                    configuration.LastUsedPaths.VectorGraphics.Insert(0, settings.FilePath);
                    // Each call adds one entry, so dropping index 10 trims the list back to ten
                    // when it was full.
                    if (configuration.LastUsedPaths.VectorGraphics.Count > 10)
                    {
                        configuration.LastUsedPaths.VectorGraphics.RemoveAt(10);
                    }
                    ConfigurationManager.SaveConfiguration(configuration, "Plugin");
                }
            }

            // Save settings
            _importSettings = settings;

            return warning;
        }

        /// <summary>
        /// No geometry is built here; the method only logs the short label and the configured
        /// offset.
        /// </summary>
        protected override void BuildContent()
        {
            // Show log
            Logger.Debug(string.Format("Rebuilding vector graphic '{0}' with center at {1}", PluginMetadata.ShortLabel, MarkableConfiguration.Offset));
        }

        protected override System.Windows.Controls.Control DoShowUI(JobElementHolder jobElementHolder, string id)
        {
            // The view receives the current import settings together with the vector graphic
            // section of the configuration and its unit.
            PluginConfiguration configuration = ConfigurationManager.LoadConfiguration<PluginConfiguration>("Plugin") ?? new PluginConfiguration();
            var view = new MarkableVectorGraphicSettingView();
            view.Load(_importSettings, configuration.VectorGraphic, configuration.VectorGraphic.Unit);
            return view;
        }

        /// <summary>
        /// Runs after the settings dialog and returns without changes when the custom view is not a
        /// MarkableVectorGraphicSettingView.
        /// </summary>
        protected override void DoShowUICallback(JobElementHolder jobElementHolder, PluginSettingsView settingsView)
        {
            // Shortcuts
            if (!(settingsView.CustomSettingsView is MarkableVectorGraphicSettingView customView))
            {
                return;
            }

            // Process custom UI
            // Create temporary settings
            bool scaleProportionally = customView.Scale;
            // The scaling rule matches LoadImportSettings but reads from the view. Unlike that
            // path, this one sets FilePath and TextAsVectors, and sorting sets only
            // MinimizeJumpLength.
            ImportSettings settings = new ImportSettings
            {
                // Basic settings
                FilePath = customView.Path,
                ScaleSize = (scaleProportionally ? (double?)customView.ScaleSize : null),
                OverwritePens = customView.OverwritePens,
                UnitScale = (scaleProportionally ? 1 : (customView.UnitScale * customView.Unit)),
                Center = customView.Center,
                ZAlignment = customView.ZAlignment,
                ZReference = customView.ZReference,
                FlipHorizontally = customView.FlipHorizontally,
                SinglePen = customView.SinglePen,
                FlipVertically = customView.FlipVertically,
                FlipZ = customView.FlipZ,
                ImportHiddenElements = customView.ImportHiddenElements,
                TextAsVectors = customView.TextAsVectors,
                // Advanced settings
                OptimizationSettings =
                {
                    // Sorting
                    Sort =
                    {
                        MinimizeJumpLength = customView.SortVectors
                    },
                    // Vector selection
                    ClosePaths = customView.ClosePaths,
                    CloseGaps = customView.CloseGaps,
                    ChangeOrientation = customView.ChangeOrientation,
                    ForceZCoordinatesToZero = customView.SetZCoordinatesToZero,
                    RemoveDrills = customView.RemoveDrills,
                    RemoveDuplicates = customView.RemoveDuplicates,
                    RemoveStraightPoints = customView.RemoveStraightPoints,
                    ReplaceStraightCurvesByLines = customView.ReplaceStraightCurvesByLines,
                    ReplaceArcsByCubicCurves = customView.ReplaceArcsByCubicCurves,
                    ConcatenateStraightLines = customView.ConcatenateStraightLines,
                    ConcatenateSimilarArcs = customView.ConcatenateSimilarArcs,
                    JoinLayers = customView.JoinLayers,
                    GroupPathsByPen = customView.GroupPathsByPen,
                    JoinTouchingPaths = customView.JoinTouchingPaths
                }
            };

            // Save some configurations
            PluginConfiguration configuration = ConfigurationManager.LoadConfiguration<PluginConfiguration>("Plugin") ?? new PluginConfiguration();
            // The expanded state of the optimizations panel is saved before the empty-path check,
            // so it persists even when no file was chosen.
            configuration.VectorGraphic.OptimizationsExpanded = customView.OptimizationsExpanded;
            ConfigurationManager.SaveConfiguration(configuration, "Plugin");

            // Don't do anything if its empty
            if (string.IsNullOrWhiteSpace(settings.FilePath))
            {
                // With no file path, nothing is imported, _importSettings stays as it was and the
                // pens are left alone.
                return;
            }

            // Update layer name
            if (settingsView.SharedPluginSettingsView.ShortLabel == "Vector graphic")
            {
                // The label is replaced only while it still equals the default "Vector graphic"
                // text, so a label the user has changed survives a reimport.
                settingsView.SharedPluginSettingsView.ShortLabel = customView.VectorGraphicName;
            }

            // Tolerances
            SharedConfiguration sharedConfig = ConfigurationManager.LoadConfiguration<SharedConfiguration>("Shared") ?? new SharedConfiguration();
            // Tolerances come from the separate "Shared" configuration and are copied into the
            // settings just before import, because neither the view nor LoadImportSettings
            // supplies them.
            Tolerances tol = sharedConfig.Tolerances;
            settings.OptimizationSettings.TolerancesLocation = tol.Location;
            settings.OptimizationSettings.Sort.TolerancesSort = tol.Sort;
            settings.OptimizationSettings.TolerancesCollinearityDistance = tol.CollinearityDistance;
            settings.OptimizationSettings.TolerancesNumOfPoints = tol.NumOfPoints;

            // Import and build
            string warning = ImportVectorGraphic(settings);
            ((SharedMarkableJobElementSettingsView)((SharedJobElementSettingsView)settingsView.SharedSettingsView).SharedSettingsView).Warning = warning;

            // Transfer and reset pens belonging to this job element
            jobElementHolder.TransferAndResetPensFromJobElement(settings.OverwritePens);
        }

        public override ImportSettings GetImportSettings()
        {
            // Returns the stored object itself rather than a copy, so changes made by a caller
            // also change what this element shows and holds.
            return _importSettings;
        }
    }
}
