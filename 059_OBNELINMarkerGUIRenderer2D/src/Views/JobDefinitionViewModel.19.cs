using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GlmSharp;
using GongSolutions.Wpf.DragDrop;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Common.Station;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.Contracts.Base;
using OBNELIN.Marker.GUI.Common.FileHelper;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.Marker.GUI.Common.JobItems;
using OBNELIN.Marker.GUI.Common.Services;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.GUI.Plugin.Extensions;
using OBNELIN.Marker.GUI.Plugin.Services;
using OBNELIN.Marker.GUI.Plugin.Views;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.JobElement.GUI;
using OBNELIN.Marker.Language;
using OBNELIN.Marker.PluginSystem;
using OBNELIN.Marker.Profile;
using OBNELIN.Marker.Ticket;
using OBNELIN.Marker.UndoRedo;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.Filling;
using OBNELIN.Shared;
using OBNELIN.Shared.GUI;
using OBNELIN.Shared.Station;
using Unity;
using Application = System.Windows.Application;
using Cursors = System.Windows.Input.Cursors;
using DragDropEffects = System.Windows.DragDropEffects;
using GUIResources = OBNELIN.Marker.Assets.GUIResources;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Point = System.Windows.Point;
using Task = System.Threading.Tasks.Task;

namespace OBNELIN.Marker.GUI.Renderer2D.Views
{
    public partial class JobDefinitionViewModel : BindableBase, IDragSource, IDropTarget
    {
        /// <summary>
        /// This updates the job element statistics view.
        /// </summary>
        /// <param name="jobElementIDs">
        /// The IDs of the job elements to refresh the statistics for.
        /// If null, it will use the last retrieved ID.
        /// </param>
        /// <param name="refreshStatistics">
        /// If <c>true</c>, the original statistics will be refreshed before accessing it.
        /// </param>
        private void UpdateJobElementStatistics(Guid[] jobElementIDs = null, bool refreshStatistics = false)
        {
            // When no IDs are passed, the last remembered ID is reused; when none was remembered
            // either, the array is empty and the statistics views become an empty array.
            var retrieveIDs = jobElementIDs ?? (_lastStatisticGuid.HasValue ? [_lastStatisticGuid.Value] : []);
            if (retrieveIDs is null)
                return;
            try
            {
                // Publishing the refresh event first lets the statistics be recomputed before they
                // are read below.
                if (refreshStatistics)
                    _eventAggregator.GetEvent<RefreshStatisticsEvent>().Publish();
                _statisticViews = retrieveIDs.SelectMany(_jobDefinitionService.ActiveJobDefinition.GetJobElementStatistics)
                    .Where(jobElementStatistic => jobElementStatistic != null)
                    .Select(jobElementStatistic =>
                    {
                        // The statistic view is resolved synchronously on the UI thread because a
                        // WPF control must be created there, while its data is set later through
                        // BeginInvoke; a caller reading the array right away gets views that may
                        // not show their statistics yet.
                        var statisticView = Application.Current.Dispatcher?.Invoke(() => _container.Resolve<JobStatisticView>());
                        Application.Current.Dispatcher?.BeginInvoke(() =>
                        {
                            statisticView?.SetJobElementStatistics(jobElementStatistic);
                        });
                        return statisticView;
                    })
                    .ToArray();
                // Only the first ID is remembered, so a later call without IDs refreshes just that
                // element and not the whole set passed here.
                _lastStatisticGuid = retrieveIDs.FirstOrDefault();
            }
            catch (Exception e)
            {
                // Any failure is logged and swallowed, and the previous statistics views stay in
                // place.
                _markerAPI.Logger.Error(e.ToString());
            }
        }

        /// <summary>
        /// Opens the settings dialog for one element: it attaches the port and condition dialogs,
        /// sets up the pen, filling, transformation and statistics panels, shows the dialog without
        /// blocking, and handles the result in the local callback.
        /// </summary>
        private void ShowJobElementUI(JobElementHolderViewModel jobElementHolderViewModel)
        {
            var jobElement = ((BaseSelectedJobItem)jobElementHolderViewModel.Item).JobElementHolder.JobElement;

            switch (jobElement)
            {
                case BaseWritePortAutomation writePortJobElement:
                    writePortJobElement.ShowControllerUIDelegate = ShowPortView;
                    break;
                case BaseWaitPortAutomation waitPortJobElement:
                    waitPortJobElement.ShowControllerUIDelegate = ShowPortView;
                    break;
            }

            jobElement.ShowConditionControllerUIDelegate = ShowConditionView;

            if (jobElement is BaseMarkableJobElement markableElement)
            {
                // The set is cleared before the union so that controllers removed from the job
                // definition since the last opening do not linger.
                markableElement.AvailableScanControllers.Clear();
                markableElement.AvailableScanControllers.UnionWith(JobDefinition.GetScanControllers());
            }

            var sw = Stopwatch.StartNew();
            var ui = jobElement.ShowUI(jobElementHolderViewModel.JobElementHolder, "Setting");

            // Subscribers get the settings view before the dialog is shown; the view is null when
            // it is not a bindable view.
            _eventAggregator.GetEvent<JobElementUICreating>().Publish((this, ui.CustomSettingsView as BaseBindableView));

            sw.Stop();

            if (jobElement is BaseMarkableBitmapGraphic bitmapGraphics)
            {
                // These handlers are added each time the dialog opens and are never removed here,
                // so opening the same element again adds them again.
                bitmapGraphics.BitmapManagerRequested += (hasVectorGraphic, canSyncCorrection) =>
                {
                    ShowBitmapManager(bitmapGraphics, hasVectorGraphic, canSyncCorrection);
                };
                bitmapGraphics.PowerMappingDialogRequested += ShowPowerMappingDialog;
            }

            JobElementSettingsHolderView jobElementSettings = null;
            FillingEditView fillingView = null;

            var markableJobElement = jobElement as IMarkableJobElement;
            BaseMarkableVectorGraphic vectorGraphic = markableJobElement as BaseMarkableVectorGraphic;
            MarkerPenViewModel markerPenViewModel = null;
            MarkerPenViewModel clonedMarkerPenViewModel = null;
            var topPenSet = new PenSet();

            var jobElementHolderPenSet =  jobElementHolderViewModel.JobElementHolder.MarkableConfiguration.MarkerProfile.PenSet;
            
            var penNumberResolutionMap = _penResolutionService.GeneratePenNumberResolutionMap(JobDefinition, jobElementHolderViewModel.JobElementHolder);
            var defaultPenNumber = _jobDefinitionService.ActiveJobDefinition.PenSet.DefaultPenNumber;
            // A markable element uses the pen set of the holder that resolves its pen number,
            // falling back to the job definition pen set; when it has no pen number, the job
            // default pen number is looked up instead.
            var activePenSet = markableJobElement is null
                ? JobDefinition.PenSet
                : penNumberResolutionMap[vectorGraphic?.PenNumber ?? defaultPenNumber].jobElementHolder?.MarkableConfiguration.MarkerProfile.PenSet ?? JobDefinition.PenSet;
            
            if (markableJobElement is not null)
            {
                topPenSet.MergeFrom(jobElementHolderViewModel.JobElementHolder.ResolvePenSet(_penResolutionService.GetTopPenSet(JobDefinition), true));

                var markablePenNumber = markableJobElement is BaseMarkableJobElement baseMarkableJobElement
                    ? baseMarkableJobElement.PenNumber
                    : defaultPenNumber;

                SetupMarkerPenViewModels(markablePenNumber);

                // The pen editor works on a clone, so edits made in the dialog do not reach the
                // shared pen view model until they are saved.
                clonedMarkerPenViewModel = markerPenViewModel is not null
                    ? CloneMarkerPenViewModel(markerPenViewModel)
                    : null;

                jobElementSettings = (JobElementSettingsHolderView)ui.CustomSettingsView;
                jobElementSettings.ActiveTabIndexChanged += SelectedTabItemChanged;
                // Restores the tab that was active when the previous settings dialog closed.
                jobElementSettings.ActiveTabIndex = _activeIndex;

                var editMultiplePensView = _container.Resolve<EditMultiplePensView>();
                editMultiplePensView.IsWrapped = true;

                // When the configuration cannot be loaded, the pens setting defaults to true and
                // the pen editor is attached.
                var shouldHideMarkerPens = _markerAPI.ConfigurationManager.LoadConfiguration<GuiConfiguration>("Gui", ConfigurationLevel.Global)
                                               ?.Visibility.JobElementSettings.Pens ?? true;

                if (shouldHideMarkerPens)
                {
                    jobElementSettings.MarkerPenView = editMultiplePensView;

                    var editMultiplePensViewModel = _container.Resolve<EditMultiplePensViewModel>();
                    // This compares references: the pen set counts as the element's own only when
                    // the resolved set is the same instance as the holder's pen set, and saving
                    // then goes to the element instead of the job definition.
                    editMultiplePensViewModel.IsJobElementPenSet = activePenSet == jobElementHolderPenSet;
                    editMultiplePensViewModel.PenSavingOption = editMultiplePensViewModel.IsJobElementPenSet
                        ? PenSavingOption.JobElement
                        : PenSavingOption.JobDefinition;
                    editMultiplePensViewModel.CanCopyToBasePenSet = HasLinkToSystemPenSet;
                    editMultiplePensViewModel.MarkerPenViewModel = clonedMarkerPenViewModel;
                    editMultiplePensViewModel.JobDefinition = JobDefinition;
                    
                    jobElementSettings.MarkerPenView.DataContext = editMultiplePensViewModel;                    
                }
                
                jobElementSettings.PenNumberResolutionMap = penNumberResolutionMap;
                jobElementSettings.PenNumberChanged += SelectedPenNumberChanged; 

                if (markableJobElement is BaseMarkableJobElement)
                {
                    var jobElementSharedSettings = (SharedMarkableJobElementSettingsView)((SharedJobElementSettingsView)ui.SharedSettingsView)
                        .SharedSettingsView;
                    
                    jobElementSharedSettings.PenNumberResolutionMap = penNumberResolutionMap;
                    jobElementSharedSettings.PenNumber = markablePenNumber;
                    
                    jobElementSharedSettings.ShowPen = true;

                    // The default pen number shown is the element's current pen, not the job
                    // definition default.
                    jobElementSharedSettings.DefaultPenNumber = markablePenNumber;

                    _activeSharedMarkableJobElementSettingsView = jobElementSharedSettings;

                    jobElementSharedSettings.LockTransformationRatio = _markerAPI.ConfigurationManager.LoadConfiguration<GuiConfiguration>("Gui", ConfigurationLevel.Project)
                                                                           ?.LockTransformationRatio.JobElement ?? true;

                    jobElementSharedSettings.ShowTransformation = _markerAPI.ConfigurationManager.LoadConfiguration<GuiConfiguration>("Gui", ConfigurationLevel.Global)
                                                              ?.Visibility.JobElementSettings.Transformation ?? true;

                    jobElementSharedSettings.ShowBoundingBox = _markerAPI.ConfigurationManager.LoadConfiguration<GuiConfiguration>("Gui", ConfigurationLevel.Global)
                                              ?.Visibility.JobElementSettings.BoundingBox ?? true;

                    
                    // For split content, statistics are gathered for every child element;
                    // otherwise only for the element itself.
                    var jobElementIDs = jobElementHolderViewModel.JobElementHolder.SplitContent?.Children.Select(c => c.JobElement.JobElementID).ToArray() ?? [((BaseJobElement)markableJobElement).JobElementID];
                    UpdateJobElementStatistics(jobElementIDs, true);
                    // This reads the views built just above, so the statistics update has to run
                    // first.
                    jobElementSettings.StatisticsViews = new ObservableCollection<Control>(_statisticViews);
                    jobElementSettings.EnableStatistics = true;
                }
                else if (jobElement is BaseFlowJobElement)
                {
                    _activeSharedFlowJobElementSettingsView = (SharedFlowJobElementSettingsView)((SharedJobElementSettingsView)ui.SharedSettingsView).SharedSettingsView;
                    _activeSharedFlowJobElementSettingsView.LockTransformationRatio
                        = _markerAPI.ConfigurationManager.LoadConfiguration<GuiConfiguration>("Gui", ConfigurationLevel.Project)
                              ?.LockTransformationRatio.JobElement ?? true;

                    _activeSharedFlowJobElementSettingsView.ShowTransformation = _markerAPI.ConfigurationManager.LoadConfiguration<GuiConfiguration>("Gui", ConfigurationLevel.Global)
                                                              ?.Visibility.JobElementSettings.Transformation ?? true;

                    _activeSharedFlowJobElementSettingsView.ShowBoundingBox = _markerAPI.ConfigurationManager.LoadConfiguration<GuiConfiguration>("Gui", ConfigurationLevel.Global)
                                              ?.Visibility.JobElementSettings.BoundingBox ?? true;

                }

                if (vectorGraphic is { IsFillable: true })
                {
                    fillingView = CreateFillingView(markablePenNumber, penNumberResolutionMap, vectorGraphic.SupportsCellFilling, vectorGraphic.VectorGraphicEngine.FillingManager);
                    // The sub dialog service is given the open UI as its caller while fillings are
                    // edited; it is reset to null when the dialog closes or is cancelled.
                    _subDialogService.Caller = ui;
                    jobElementSettings.FillingsView = fillingView;
                    fillingView.HasFillingsChanged += (hasFilling) =>
                    {
                        // Filling state is read again from the engine rather than from the event
                        // argument, so it always reflects all filling profiles.
                        _activeSharedMarkableJobElementSettingsView.HasFilling = vectorGraphic.VectorGraphicEngine
                            .GetAllFillingProfiles().Any();
                    };
                    _activeSharedMarkableJobElementSettingsView.HasFilling = vectorGraphic.VectorGraphicEngine.GetAllFillingProfiles().Any();
                }
            }

            // A new request ID is created for each opening; it is passed to the dialog as its ID.
            _lastUIRequestID = Guid.NewGuid();

            var actions = new List<ConfirmationAction>(3)
            {
               new(){ Title = OBNELIN.Marker.GUI.Common.Properties.GUIResources.Dashok, IsInteractionEnd = true, IsDefaultHandler = true, IsEnabled = HasUserEditJobsPermission},
               new() { Title = OBNELIN.Marker.GUI.Common.Properties.GUIResources.Dashcancel, IsInteractionEnd = true, IsCancelHandler = true, Callback = result=> { _subDialogService.Caller = null; _uiDisposeDelegate?.Invoke(); } },
               new() { Title = OBNELIN.Marker.GUI.Common.Properties.GUIResources.Dashapply, IsInteractionEnd = false, IsCancelHandler = false, IsEnabled = HasUserEditJobsPermission,
                   Callback = result=>
                   {
                       // Apply calls with false, so the element is updated while the dialog stays
                       // open.
                       jobElement.BeforeUIShowChanged(ui, false);
                   }
               }
            };

            var variables = new DialogParameters
            {
                { "ID", _lastUIRequestID },
                { "InternalTitle",jobElement.PluginMetadata.ShortLabel + " - " + GUIResources.Propertiessmall },
                { "ConfirmationType", ConfirmationType.OkCancel|ConfirmationType.Apply },
                { "Actions", actions},
                { "Content", ui },
                { "IsAutomation", jobElement is BaseAutomationJobElement }
            };

            _uiDisposeDelegate = () =>
            {
                ui.Dispose();
                if (clonedMarkerPenViewModel is not null)
                    clonedMarkerPenViewModel.LastSelectedSettingsValues = ui.SharedSettingsView.PenSettingsValues;
                if (markerPenViewModel is not null && ui.SharedSettingsView.PenSettingsValues is not null)
                {
                    // For a markable element with a pen number, only that pen's icons get the new
                    // fill hash; otherwise every pen setting does.
                    var penIcons = jobElement is BaseMarkableJobElement { PenNumber: { } pen }
                        ? clonedMarkerPenViewModel?.GetPenIcons(pen).Select(viewModel => new PenIconSetting(viewModel))
                        : markerPenViewModel.PenSettings.Select(s => new PenIconSetting(s));

                    penIcons?.ForEach(s => s.FillHash = ui.SharedSettingsView.PenSettingsValues.GetPenColorHash());
                }

            };

            DialogService.Show("ShowUIRequest", variables, OnUIResult);
            // The method returns right after showing the dialog; the rest is handled in the local
            // functions.
            return;

            //fill jobElement with user input
            void OnUIResult(IDialogResult dialogResult)
            {
                // This runs for every result, OK or not, before any cleanup, so the element can
                // keep or drop the edited values according to whether OK was pressed.
                ui.BeforeUIShowChanged(dialogResult.Result == ButtonResult.OK, false);

                // Cancel already ran the dispose delegate and cleared the caller through its
                // callback, but it does not null the delegate; this guard skips the second
                // disposal only once the delegate has been set to null.
                if (_uiDisposeDelegate == null)
                    return;

                // Dispose runs once per dialog, and the field is then cleared so a later result
                // for the same dialog does nothing more.
                _uiDisposeDelegate();
                _uiDisposeDelegate = null;
                // The tab that was open is remembered, so the next settings dialog opens on the
                // same tab; when no settings holder view was created, the index falls back to 0.
                _activeIndex = jobElementSettings?.ActiveTabIndex ?? 0;
                _subDialogService.Caller = null;
            }

            void SelectedTabItemChanged(int index)
            {
                _activeIndex = index;
            }


        }
    }

}
