/*
 * Implements the job tree commands that reverse the root job elements, save one element as a
 * template, project a vector graphic onto a 3D surface and export a vector graphic to a CAD file.
 * The reverse command reuses MoveJobElements from the drag-and-drop helpers and collects every
 * step into one compound memento. The template and projection commands do their work in a dialog
 * callback, and only when the dialog returns action index 0. Export draws the element with a pen
 * set picked by GetDefaultPenSet, then shows any exporter warnings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using GlmSharp;
using Prism.Services.Dialogs;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.JobItems;
using OBNELIN.Marker.GUI.Common.Properties;
using OBNELIN.Marker.GUI.Renderer2D.Services;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.UndoRedo;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.Exporter;
using OBNELIN.Marker.VectorGraphicElement.Filling;
using OBNELIN.Marker.VectorGraphicElement.Solid;
using Prism.Events;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.Marker.GUI.Common.Events;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.Profile.Model;
using OBNELIN.Marker.Common;

namespace OBNELIN.Marker.GUI.Renderer2D.Views
{
    public partial class JobDefinitionViewModel
    {
        /// <summary>
        /// Repeatedly takes the current first root element and moves it behind the elements not yet
        /// moved. For A,B,C the first pass gives B,C,A and the second gives C,B,A, so Count - 1
        /// passes are enough. A list of zero or one element makes no pass and adds an empty
        /// compound memento.
        /// </summary>
        private void ReverseJobElementOrder()
        {
            // Rendering is paused while the elements are deleted and reinserted one by one, and
            // resumed with a full workspace refresh at the end.
            _eventAggregator.GetEvent<SuspendRenderChangedEvent>().Publish(true);

            // Every delete and insert adds to this shared list, so a single undo step restores the
            // original order.
            var mementos = new List<IMemento<JobDefinition>>();
            const string mementoName = "reverse order";

            for (var i = 0; i < JobElementHolderViewModels.Count - 1; i++)
            {
                var rootJobElementHolderViewModel = JobElementHolderViewModels[0];
                rootJobElementHolderViewModel.IsSelected = true;

                var selectedJobs = new List<Tuple<JobElementHolderViewModel, JobElementHolderViewModel, int>>
                {
                    Tuple.Create(rootJobElementHolderViewModel, (JobElementHolderViewModel)null, 0)
                };

                // The insert index shrinks by one each pass, so each moved element lands just
                // before the elements that were moved earlier.
                MoveJobElements(null, selectedJobs, JobElementHolderViewModels.Count - i, false, mementos);
            }

            _mementoService.AddCompoundMemento(UndoRedoManager, mementos, mementoName);

            _eventAggregator.GetEvent<SuspendRenderChangedEvent>().Publish(false);
            _eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish((false, false));
        }

        /// <summary>
        /// Acts only when exactly one job element holder is selected; any other selection,
        /// including a layer or a path, does nothing.
        /// </summary>
        private void SaveAsTemplate()
        {
            var jobElementHolder = SelectedJobItems.Count() == 1
                ? (SelectedJobItems.First() as JobElementHolderViewModel)?.JobElementHolder
                : null;
            if (jobElementHolder == null) return;

            var parameters = new DialogParameters { { "JobElementHolder", jobElementHolder } };
            // Shown without blocking, so the template list and the job element directory are
            // refreshed in the callback, and only after a confirmed save.
            DialogService.Show("SaveJobElementTemplateRequest", parameters, x =>
            {
                if (!x.Parameters.TryGetValue("SelectedActionIndex", out int action)
                    || action != 0)
                {
                    return;
                }

                UpdateHasTemplate();
                _jobElementDirectoryService.Refresh();
            });
        }

        /// <summary>
        /// Needs exactly one selected vector graphic element. Inside the dialog callback, an
        /// element that is not persistent is converted and rebuilt first. The dialog's
        /// transformation, facets and limits, together with user tolerances, are then passed to the
        /// engine's surface projection, and a summary message is shown.
        /// </summary>
        private void ProjectVectorGraphic()
        {
            var selectedVM = SelectedJobItems.First() as JobElementHolderViewModel;
            var jobElementHolder = SelectedJobItems.Count() == 1 ? selectedVM?.JobElementHolder : null;
            if (!(jobElementHolder?.JobElement is BaseMarkableVectorGraphic vectorGraphic)) return;

            var parameters = new DialogParameters
            {
                { "JobElementHolder", jobElementHolder },
                { "ConfirmationType", ConfirmationType.OkCancel},
                { "InternalTitle", GUIResources.Projecton3dsurface}
            };
            DialogService.Show("ProjectVectorGraphicRequest", parameters, x =>
            {
                if (!x.Parameters.TryGetValue("SelectedActionIndex", out int action)
                    || action != 0)
                {
                    return;
                }

                // The surface projection runs only on the persistent engine, so other vector
                // graphics are converted and then rebuilt with their current model matrix.
                if (!(vectorGraphic is BaseMarkablePersistentVectorGraphic))
                {
                    selectedVM = DoConvertVecotorGraphic(false);
                    jobElementHolder = selectedVM?.JobElementHolder;

                    (jobElementHolder?.JobElement as BaseMarkableJobElement)
                        .Rebuild(jobElementHolder.MarkableConfiguration.ModelMatrix);
                }

                // Stops if the conversion gives no element or gives one that is still not
                // persistent.
                if (!(jobElementHolder?.JobElement is BaseMarkablePersistentVectorGraphic persistentVectorGraphic)) return;

                var transformation = x.Parameters.GetValue<dmat4>("Transformation");
                var defaultZ = x.Parameters.GetValue<double>("DefaultZ");
                var facets = x.Parameters.GetValue<IList<Facet>>("Facets");
                var maxLength = x.Parameters.GetValue<double>("MaxLength");
                var useTop = x.Parameters.GetValue<bool>("UseTop");

                // Falls back to a default SharedConfiguration when the user level has none, so the
                // tolerance values are always available.
                var sharedConfig = _markerAPI.ConfigurationManager
                    .LoadConfiguration<SharedConfiguration>("Shared", ConfigurationLevel.User)
                    ?? new SharedConfiguration();

                // These flags are read before the projection so the message reflects the element's
                // state before it was changed.
                var hasFillings = persistentVectorGraphic.VectorGraphicEngine.GetAllFillingProfiles().Any();
                var isContourOnly = persistentVectorGraphic.MarkerProfile.MarkingMode == MarkingMode.ContourOnly;
                var isFillingsOnly = persistentVectorGraphic.MarkerProfile.MarkingMode == MarkingMode.FillingsOnly;

                persistentVectorGraphic.VectorGraphicEngine.ProjectOnSurface(
                    facets,
                    jobElementHolder.MarkableConfiguration.ModelMatrix,
                    transformation,
                    defaultZ,
                    maxLength,
                    persistentVectorGraphic.MarkerProfile.MarkingMode,
                    useTop,
                    sharedConfig.Tolerances.NumOfPoints,
                    sharedConfig.Tolerances.CollinearityDistance);
                selectedVM.RefreshCommands();

                // Add notification if filling was converted to contour
                var notification = "Successfully projected vector graphic.";
                if (hasFillings)
                {
                    notification += "\nFilling automatically converted to contour, as 3D filling is not supported.";
                }

                // A ContourOnly profile is switched to FillingsOnly after projecting, and the
                // message says so.
                if (isContourOnly)
                {
                    persistentVectorGraphic.MarkerProfile.MarkingMode = MarkingMode.FillingsOnly;
                    notification += "\nMarking mode set to outline. Contour layers disabled";
                }

                if (isFillingsOnly)
                {
                    notification += "\nFilling layers disabled";
                }

                DialogService.ShowMessage("Projection", notification);
            });
        }

        /// <summary>
        /// Writes the single selected vector graphic to a CAD file chosen by the user. The file
        /// name suggestion joins the job label and the plugin short label, so job "Part" with label
        /// "Line" gives "Part_Line".
        /// </summary>
        private void ExportAs()
        {
            var jobElementHolder = SelectedJobItems.Count() == 1
                ? (SelectedJobItems.First() as JobElementHolderViewModel)?.JobElementHolder
                : null;
            if (!(jobElementHolder?.JobElement is BaseMarkableVectorGraphic jobElement)) return;

            var jobLabel = JobDefinitionLabel;
            var vectorGraphicType = jobElement.PluginMetadata.ShortLabel;
            var initialFileName = jobLabel + "_" + vectorGraphicType;

            var guiConfiguration = _markerAPI.ConfigurationManager.LoadConfiguration<GuiConfiguration>("Gui", ConfigurationLevel.User)
                ?? new GuiConfiguration();
            var initialDirectory = guiConfiguration.GetLastUsedJobPathIfExisting();
            var fileName = DialogService.ShowSaveFileDialog("Export job file", initialFileName, ".dxf"
                , initialDirectory, CadExporter.ExportFilter);

            // A cancelled save dialog returns an empty or null name, and nothing is exported.
            if (string.IsNullOrWhiteSpace(fileName)) return;

            const double scalingFactor = 1E-03;
            var cadExporter = new CadExporter(scalingFactor);
            var transformation = jobElementHolder.MarkableConfiguration.ModelMatrix;

            // Retrieve the default PenSet.
            var penSet = new PenSet().CopyFrom(GetDefaultPenSet()).InheritFromDefault();

            jobElement.VectorGraphicEngine.AddToCadImage(transformation, cadExporter, penSet);

            var dimensions = JobDefinition.Workspace;
            // The workspace configuration is found by name; when no name matches, FirstOrDefault
            // passes null to SaveToFile.
            var workspaceConfiguration = _markerAPI
                .ConfigurationManager
                .LoadWorkspaceConfigurations()
                .FirstOrDefault(x => x.Name == JobDefinition.WorkspaceConfiguration);

            cadExporter.SaveToFile(fileName, dimensions, workspaceConfiguration);

            var warnings = cadExporter.GetWarnings();
            // An empty warning string means a clean export; otherwise the text is shown in a modal
            // dialog with a single OK action.
            if (warnings != "")
            {
                List<ConfirmationAction> actions =
                [
                    new()
                    {
                        Title = "OK",
                        IsInteractionEnd = true,
                        IsDefaultHandler = true
                    }
                ];

                var parameters = new DialogParameters
                {
                    {"InternalTitle", "Export warnings"},
                    {"Content", warnings},
                    {"ConfirmationType", ConfirmationType.Complex},
                    {"Actions", actions},
                };

                DialogService.ShowDialog("GeneralDialog", parameters, _ => { });
            }
        }

        /// <summary>
        /// Builds one list of user pen sets, then the default-level DefaultPenSet, then the
        /// default-level pen sets. A negative active index k picks user set -k-1, so -1 gives the
        /// first user set. A non-negative index j is shifted past the user sets: with 2 user sets,
        /// 0 gives DefaultPenSet and 1 gives the first default-level set. An index outside the list
        /// falls back to DefaultPenSet.
        /// </summary>
        private PenSet GetDefaultPenSet()
        {
            var appConfdef = _markerAPI.ConfigurationManager.LoadApplicationConfiguration(ConfigurationLevel.Default);
            var appConfuser = _markerAPI.ConfigurationManager.LoadApplicationConfiguration(ConfigurationLevel.User);

            var penSets = new List<PenSet>();
            penSets.AddRange(appConfuser.PenSetsConfiguration.PenSets);
            penSets.Add(appConfdef.PenSetsConfiguration.DefaultPenSet);
            penSets.AddRange(appConfdef.PenSetsConfiguration.PenSets);

            var penSetIndex = appConfuser.PenSetsConfiguration.ActivePenSetIndex < 0
                ? -appConfuser.PenSetsConfiguration.ActivePenSetIndex - 1
                : appConfuser.PenSetsConfiguration.ActivePenSetIndex + appConfuser.PenSetsConfiguration.PenSets.Count;

            return penSetIndex >= 0 && penSetIndex < penSets.Count
                ? penSets[penSetIndex]
                : appConfdef.PenSetsConfiguration.DefaultPenSet;
        }
    }
}
