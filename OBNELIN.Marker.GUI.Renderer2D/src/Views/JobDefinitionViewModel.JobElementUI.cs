/*
 * Opens the settings dialog for a job element, applies or reverts the user's edits, and keeps the
 * statistics views and pen editor in sync. ShowJobElementUI hooks the element's delegates and
 * events, resolves the pen that is being edited, and builds the pen, filling and shared
 * transformation panels. It then shows a non-modal dialog and returns at once. The nested
 * functions hold that dialog's state in captured locals: OK and Apply write the values back and
 * record one undo step, Cancel calls the element's cancel callback, and closing unhooks every
 * handler before the UI is disposed. UpdateJobElementStatistics fills _statisticViews, which the
 * dialog then shows under its statistics tab.
 */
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
using Newtonsoft.Json;
using OBNELIN.Marker.GUI.Plugin.Controls.Fillings;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.IOController;
using OBNELIN.Marker.GUI.Plugin;
using OBNELIN.Marker.GUI.Plugin.Events;
using OBNELIN.Marker.GUI.Plugin.Mementos;
using OBNELIN.Marker.JobElement.ImageProcessing;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;
using OBNELIN.Marker.VectorGraphicElement.GUI;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.Marker.GUI.Common.JobItems;
using OBNELIN.Marker.GUI.Common.Services;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.GUI.Plugin.Services;
using OBNELIN.Marker.GUI.Plugin.Views;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.JobElement.GUI;
using OBNELIN.Marker.Profile;
using OBNELIN.Marker.UndoRedo;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.Filling;
using OBNELIN.Shared;
using OBNELIN.Shared.GUI;
using Unity;
using Application = System.Windows.Application;
using Cursors = System.Windows.Input.Cursors;
using DragDropEffects = System.Windows.DragDropEffects;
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
            // With explicit IDs those are used. Otherwise the last remembered ID becomes a
            // one-element array, and with no remembered ID the array is empty, so _statisticViews
            // ends up empty.
            var retrieveIDs = jobElementIDs ?? (_lastStatisticGuid.HasValue ? [_lastStatisticGuid.Value] : []);
            if (retrieveIDs is null)
                return;
            try
            {
                // The refresh event is published before the statistics are read, so
                // GetJobElementStatistics below sees the refreshed values.
                if (refreshStatistics)
                    _eventAggregator.GetEvent<RefreshStatisticsEvent>().Publish();
                // One ID can yield several statistics, hence SelectMany; null entries are dropped.
                // ToArray forces the whole query inside the try, so any exception is logged rather
                // than escaping.
                _statisticViews = retrieveIDs.SelectMany(_jobDefinitionService.ActiveJobDefinition.GetJobElementStatistics)
                    .Where(jobElementStatistic => jobElementStatistic != null)
                    .Select(jobElementStatistic =>
                    {
                        // The view is created synchronously on the UI dispatcher, but its
                        // statistics are set with BeginInvoke. The returned view may therefore
                        // still be empty until the dispatcher runs the queued call.
                        var statisticView = Application.Current.Dispatcher?.Invoke(() => _container.Resolve<JobStatisticView>());
                        Application.Current.Dispatcher?.BeginInvoke(() =>
                        {
                            statisticView?.SetJobElementStatistics(jobElementStatistic);
                        });
                        return statisticView;
                    })
                    .ToArray();
                // Remembers the first requested ID, so a later call without IDs shows that
                // element's statistics again.
                _lastStatisticGuid = retrieveIDs.FirstOrDefault();
            }
            catch (Exception e)
            {
                _markerAPI.Logger.Error(e.ToString());
            }
        }

        /// <summary>
        /// Builds and shows the settings dialog for the given holder. The captured locals below
        /// (activePenSet, markerPenViewModel, clonedMarkerPenViewModel, fillingView) are shared
        /// with the nested functions and change while the dialog is open.
        /// </summary>
        private void ShowJobElementUI(JobElementHolderViewModel jobElementHolderViewModel)
        {
            var jobElement = jobElementHolderViewModel.Item.JobElementHolder.JobElement;

            // Write-port and wait-port automations get ShowPortView as their controller UI
            // callback, so their settings can open the device view of the chosen IO controller.
            switch (jobElement)
            {
                case BaseWritePortAutomation writePortJobElement:
                    writePortJobElement.ShowControllerUIDelegate = ShowPortView;
                    break;
                case BaseWaitPortAutomation waitPortJobElement:
                    waitPortJobElement.ShowControllerUIDelegate = ShowPortView;
                    break;
            }

            jobElement.ShowConditionControllerUIDelegate = ShowPortView;

            // The scan-controller set is cleared first and then refilled from the job definition,
            // so it holds only the controllers present now.
            if (jobElement is BaseMarkableJobElement markableElement)
            {
                markableElement.AvailableScanControllers.Clear();
                markableElement.AvailableScanControllers.UnionWith(JobDefinition.GetScanControllers());
            }

            var sw = Stopwatch.StartNew();
            // The UI must exist before the creating event is published, because subscribers
            // receive its CustomSettingsView.
            var ui = jobElement.ShowUI(jobElementHolderViewModel.JobElementHolder, "Setting");

            _eventAggregator.GetEvent<JobElementUICreating>().Publish((this, ui.CustomSettingsView as BaseBindableView));

            sw.Stop();

            // These subscriptions are removed again in DisposeUI; without that, the element would
            // keep calling into this dialog after it closed.
            if (jobElement is BaseMarkableBitmapGraphic bitmapGraphics)
            {
                bitmapGraphics.BitmapManagerRequested += OnBitmapManagerRequestedEvent;
                bitmapGraphics.PowerMappingDialogRequested += OnPowerMappingDialogRequestedEvent;
            }

            JobElementSettingsHolderView jobElementSettings = null;
            FillingView fillingView = null;

            var markableJobElement = jobElement as IMarkableJobElement;
            BaseMarkableVectorGraphic vectorGraphic = markableJobElement as BaseMarkableVectorGraphic;
            MarkerPenViewModel markerPenViewModel = null;
            MarkerPenViewModel clonedMarkerPenViewModel = null;
            var topPenSet = new PenSet();

            // The holder's own pen set is later compared by reference with activePenSet to decide
            // whether edits belong to the element's pen set.
            var jobElementHolderPenSet =  jobElementHolderViewModel.JobElementHolder.MarkableConfiguration.MarkerProfile.PenSet;
            
            var penNumberResolutionMap = _penResolutionService.GeneratePenNumberResolutionMap(JobDefinition, jobElementHolderViewModel.JobElementHolder);
            var defaultPenNumber = _jobDefinitionService.ActiveJobDefinition.PenSet.DefaultPenNumber;
            // Non-markable elements use the job definition's pen set. Markable ones use the pen
            // set of the holder that the resolution map gives for the pen number, falling back to
            // the job definition's set. Only vector graphics supply their own pen number here; the
            // others use the default pen number.
            var activePenSet = markableJobElement is null
                ? JobDefinition.PenSet
                : penNumberResolutionMap[vectorGraphic?.PenNumber ?? defaultPenNumber].Item1?.MarkableConfiguration.MarkerProfile.PenSet ?? JobDefinition.PenSet;
            
            if (markableJobElement is not null)
            {
                // topPenSet supplies the resolved default pen that ResolveMarkerPenViewModel uses
                // for pen number 0.
                topPenSet.MergeFrom(jobElementHolderViewModel.JobElementHolder.ResolvePenSet(_penResolutionService.GetTopPenSet(JobDefinition), true));

                var markablePenNumber = markableJobElement is BaseMarkableJobElement baseMarkableJobElement
                    ? baseMarkableJobElement.PenNumber
                    : defaultPenNumber;

                // Must run after activePenSet and topPenSet are set, because
                // ResolveMarkerPenViewModel reads both.
                ResolveMarkerPenViewModel(markablePenNumber);

                // The dialog edits a clone, so the shared pen view model stays unchanged until OK
                // or Apply writes the clone back in HandlePensChanged.
                clonedMarkerPenViewModel = markerPenViewModel is not null
                    ? CopyMarkerPenViewModel(markerPenViewModel)
                    : null;

                // For markable elements the custom settings view is assumed to be a
                // JobElementSettingsHolderView; any other type makes this cast throw.
                jobElementSettings = (JobElementSettingsHolderView)ui.CustomSettingsView;
                jobElementSettings.ActiveTabIndexChanged += SelectedTabItemChanged;
                // Restores the tab that was active when the previous settings dialog closed.
                jobElementSettings.ActiveTabIndex = _activeIndex;

                var editMultiplePensView = _container.Resolve<EditMultiplePensView>();
                editMultiplePensView.IsWrapped = true;

                // A missing global Gui configuration counts as true. Only an explicit false leaves
                // MarkerPenView unset, which makes OnPenNumberChange and ShowEditJobElement skip
                // all pen handling.
                var shouldHideMarkerPens = _markerAPI.ConfigurationManager.LoadConfiguration<GuiConfiguration>("Gui", ConfigurationLevel.Global)
                                               ?.Visibility.JobElementSettings.Pens ?? true;

                if (shouldHideMarkerPens)
                {
                    jobElementSettings.MarkerPenView = editMultiplePensView;

                    var editMultiplePensViewModel = _container.Resolve<EditMultiplePensViewModel>();
                    // Reference comparison: when the active set is the holder's own pen set,
                    // saving defaults to the element's pen set, otherwise to the job definition's.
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
                jobElementSettings.PenNumberChanged += OnPenNumberChange; 

                if (markableJobElement is BaseMarkableJobElement)
                {
                    var jobElementSharedSettings = (SharedMarkableJobElementSettingsView)((SharedJobElementSettingsView)ui.SharedSettingsView)
                        .SharedSettingsView;
                    
                    jobElementSharedSettings.PenNumberResolutionMap = penNumberResolutionMap;
                    jobElementSharedSettings.PenNumber = markablePenNumber;
                    
                    jobElementSharedSettings.ShowPen = true;

                    // The shared view's default pen number is the element's current pen number,
                    // not the job definition default.
                    jobElementSharedSettings.DefaultPenNumber = markablePenNumber;

                    _activeSharedMarkableJobElementSettingsView = jobElementSharedSettings;

                    // The lock flag is read at project level, falling back to true; OK and Apply
                    // store the user's choice at user level through
                    // SaveLockTransformationRatioSetting.
                    jobElementSharedSettings.LockTransformationRatio = _markerAPI.ConfigurationManager.LoadConfiguration<GuiConfiguration>("Gui", ConfigurationLevel.Project)
                                                                           ?.LockTransformationRatio.JobElement ?? true;

                    jobElementSharedSettings.ShowTransformation = _markerAPI.ConfigurationManager.LoadConfiguration<GuiConfiguration>("Gui", ConfigurationLevel.Global)
                                                              ?.Visibility.JobElementSettings.Transformation ?? true;

                    jobElementSharedSettings.ShowBoundingBox = _markerAPI.ConfigurationManager.LoadConfiguration<GuiConfiguration>("Gui", ConfigurationLevel.Global)
                                              ?.Visibility.JobElementSettings.BoundingBox ?? true;

                    
                    // For split content, statistics are gathered for every child element;
                    // otherwise only for the element itself. Example: a split holder with three
                    // children yields three IDs.
                    var jobElementIDs = jobElementHolderViewModel.JobElementHolder.SplitContent?.Children.Select(c => c.JobElement.JobElementID).ToArray() ?? [((BaseJobElement)markableJobElement).JobElementID];
                    // The refresh flag publishes RefreshStatisticsEvent before reading, and the
                    // call fills _statisticViews, which is copied into the settings view on the
                    // next line.
                    UpdateJobElementStatistics(jobElementIDs, true);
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

                // Only fillable vector graphics get a filling tab. Their pen number, resolution
                // map and filling manager seed the filling view.
                if (vectorGraphic is { IsFillable: true })
                {
                    fillingView = CreateFillingView(markablePenNumber, penNumberResolutionMap, vectorGraphic.SupportsCellFilling, vectorGraphic.VectorGraphicEngine.FillingManager);
                    // The sub-dialog caller is tied to this UI while it is open. Cancel,
                    // OnUIResult and DisposeUI set it back to null.
                    _subDialogService.Caller = ui;
                    jobElementSettings.FillingsView = fillingView;
                    // The argument is ignored: the flag is always recomputed from the engine's
                    // filling profiles, so it reflects what the graphic holds, not what the view
                    // reports.
                    fillingView.HasFillingsChanged += (hasFilling) =>
                    {
                        _activeSharedMarkableJobElementSettingsView.HasFilling = vectorGraphic.VectorGraphicEngine
                            .GetAllFillingProfiles().Any();
                    };
                    _activeSharedMarkableJobElementSettingsView.HasFilling = vectorGraphic.VectorGraphicEngine.GetAllFillingProfiles().Any();
                }
            }

            // Each dialog gets a fresh request ID, passed to the dialog as its "ID" parameter.
            _lastUIRequestID = Guid.NewGuid();

            // OK and Apply both write the values back through ShowEditJobElement; only OK ends the
            // interaction. Both are disabled without edit-jobs permission. Cancel runs the
            // element's cancel callback, clears the sub-dialog caller and disposes the UI.
            var actions = new List<ConfirmationAction>(3)
            {
               new(){ Title = OBNELIN.Marker.GUI.Common.Properties.GUIResources.Dashok, IsInteractionEnd = true, IsDefaultHandler = true, IsEnabled = HasUserEditJobsPermission, Callback = result => ShowEditJobElement() },
               new() { Title = OBNELIN.Marker.GUI.Common.Properties.GUIResources.Dashcancel, IsInteractionEnd = true, IsCancelHandler = true, Callback = result=> { OnJobElementUICancel(); _subDialogService.Caller = null; _uiDisposeDelegate?.Invoke(); } },
               new() { Title = OBNELIN.Marker.GUI.Common.Properties.GUIResources.Dashapply, IsInteractionEnd = false, IsCancelHandler = false, IsEnabled = HasUserEditJobsPermission,
                   Callback = result=>
                   {
                       // Apply takes over the values as OK does, while the dialog stays open.
                       ShowEditJobElement();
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

            // Disposal unhooks everything in DisposeUI before the UI itself is disposed; the
            // reverse order would leave handlers attached to a disposed UI.
            _uiDisposeDelegate = () =>
            {
                DisposeUI();
                ui.Dispose();

            };

            // The dialog is non-modal, so this returns at once; OnUIResult runs when it closes.
            DialogService.Show("ShowUIRequest", variables, OnUIResult);
            // The functions below run only through the delegates and handlers captured above.
            return;

            //fill jobElement with user input
            void OnUIResult(IDialogResult dialogResult)
            {
                // Tells the UI whether the dialog closed with OK before anything is disposed.
                ui.BeforeUIShowChanged(dialogResult.Result == ButtonResult.OK, false);

                // A null delegate means the UI was already disposed and the remaining cleanup has
                // run, so nothing is repeated.
                if (_uiDisposeDelegate == null)
                    return;

                _uiDisposeDelegate();
                _uiDisposeDelegate = null;
                // Keeps the last tab for the next dialog; without a settings holder it falls back
                // to the first tab.
                _activeIndex = jobElementSettings?.ActiveTabIndex ?? 0;
                _subDialogService.Caller = null;
            }

            void ShowEditJobElement()
            {
              // The property memento is taken before ShowUICallback writes the UI values into the
              // element, so undo restores the state before the edit.
              JobElementPropertyMemento undoRedoMemento = CreateJobElementPropertyMemento(jobElementHolderViewModel.Item);
              JobElementFillingMemento fillingUndoRedoMemento = null;
              jobElement.ShowUICallback(jobElementHolderViewModel.JobElementHolder, ui);
              bool penSetSaved = false;
              if (markableJobElement != null)
              {
                int penSavingOption = -1;
                bool isCopiedToBasePenSet = false;
                // penSavingOption stays -1 when no pen editor was attached, which skips
                // HandlePensChanged.
                if (ui.CustomSettingsView is JobElementSettingsHolderView customSettingsView && customSettingsView.MarkerPenView != null)
                {
                  penSavingOption = (int) ((EditMultiplePensViewModel) customSettingsView.MarkerPenView.DataContext).PenSavingOption;
                  isCopiedToBasePenSet = ((EditMultiplePensViewModel) customSettingsView.MarkerPenView.DataContext).IsCopiedToBasePenSet;
                }
                if (penSavingOption >= 0)
                  penSetSaved = HandlePensChanged(penSavingOption);
                if (markableJobElement is BaseMarkableJobElement)
                {
                  SharedMarkableJobElementSettingsView sharedMarkableSettingsView = (SharedMarkableJobElementSettingsView) ((SharedJobElementSettingsView) ui.SharedSettingsView).SharedSettingsView;
                  // The model matrix is rebuilt from the transformation values entered in the
                  // shared settings view.
                  jobElementHolderViewModel.Item.JobElementHolder.MarkableConfiguration.ModelMatrix = sharedMarkableSettingsView.GetModelMatrix();
                  SaveLockTransformationRatioSetting(sharedMarkableSettingsView.LockTransformationRatio);
                  if (vectorGraphic != null)
                  {
                    if (vectorGraphic.PersistVectorGraphic)
                      jobElementHolderViewModel.RefreshCommands();
                    if (fillingView != null)
                    {
                      // The filling memento is created before ClearAllFillings so that it captures
                      // the fillings as they were.
                      fillingUndoRedoMemento = CreateJobElementFillingMemento(jobElementHolderViewModel.Item);
                      // Fillings are replaced as a whole by the view's list, in its order. Each
                      // profile's advanced-properties visibility is remembered in
                      // _showFillingAdvancedPropertyMap.
                      vectorGraphic.VectorGraphicEngine.FillingManager.ClearAllFillings();
                      foreach (FillingProfileViewModel filling in fillingView.Fillings)
                      {
                        vectorGraphic.VectorGraphicEngine.FillingManager.AddFilling(filling.Profile);
                        _showFillingAdvancedPropertyMap[filling.Profile] = filling.ShowAdvancedProperties;
                      }
                    }
                  }
                }
                else if (jobElement is BaseFlowJobElement)
                {
                  SharedFlowJobElementSettingsView flowJobElementView = (SharedFlowJobElementSettingsView) ((SharedJobElementSettingsView) ui.SharedSettingsView).SharedSettingsView;
                  jobElementHolderViewModel.Item.JobElementHolder.MarkableConfiguration.ModelMatrix = flowJobElementView.GetModelMatrix();
                  SaveLockTransformationRatioSetting(_activeSharedFlowJobElementSettingsView.LockTransformationRatio);
                }
                // When the user asked to copy to the base pen set, the edited pen is put on the
                // pen clipboard and pasted into the system pen set whose ID matches StoredPenSet.
                // Without a matching set the paste is skipped.
                if (isCopiedToBasePenSet)
                {
                  int penNumber;
                  // The pen number comes from the element if it has one, otherwise from the
                  // settings view, with 1 when there is no settings view.
                  if (!(markableJobElement is BaseMarkableJobElement baseMarkableJobElement))
                  {
                    if (jobElementSettings == null)
                      penNumber = 1;
                    else
                      penNumber = jobElementSettings.PenNumber;
                  }
                  else
                    penNumber = baseMarkableJobElement.PenNumber;
                  PenSet jobElementPenSet = jobElementHolderViewModel.Item.JobElementHolder.ResolvePenSet(_penResolutionService.GetTopPenSet(JobDefinition, false), false);
                  List<PenClipboardItem> penItems = new List<PenClipboardItem>(1)
                  {
                    new PenClipboardItem()
                    {
                      // The pasted pen is a copy of the edited clone; any values it lacks are
                      // inherited from the same pen number in the element's resolved pen set.
                      SourcePenSet = activePenSet,
                      PenNumber = penNumber,
                      Pen = new MarkerPen().CopyFrom(clonedMarkerPenViewModel?.MarkerPen).InheritValuesFrom(jobElementPenSet[penNumber]),
                      ResolvedPen = clonedMarkerPenViewModel?.ResolvedMarkerPen
                    }
                  };
                  _penClipboardService.Copy(penItems);
                  (_systemPenSetService.PenSetViewModels.FirstOrDefault<PenSetViewModel>(x => x.PenSet.ID == StoredPenSet?.ID))?.PastePensCommand.Execute(null);
                }
                // Multi-cross-section graphics announce their slice count so that listeners can
                // update.
                if (jobElement is BaseMultiCrossSectionVectorGraphic item)
                  _eventAggregator.GetEvent<SliceCountChanged>().Publish(item.SliceCount);
                jobElementHolderViewModel.RefreshShouldMark();
              }
              List<IMemento<JobDefinition>> undoRedoMementos = new List<IMemento<JobDefinition>>()
              {
                undoRedoMemento
              };
              if (fillingUndoRedoMemento != null)
                undoRedoMementos.Add(fillingUndoRedoMemento);
              // Property and filling changes are recorded as one compound step, so a single undo
              // reverts both.
              _mementoService.AddCompoundMemento(UndoRedoManager, undoRedoMementos, "property and filling change", null, null);
              jobElementHolderViewModel.RefreshShortLabel();
              // penSetSaved tells the selection refresh whether a pen was added to a pen set.
              OnJobSelectedItemsChanged(true, penSetSaved, false);
            }

            void SaveLockTransformationRatioSetting(bool isLocked)
            {
              // Loads the user-level Gui configuration and creates a new one when none exists, so
              // the flag can always be saved.
              GuiConfiguration guiConfiguration = _markerAPI.ConfigurationManager.LoadConfiguration<GuiConfiguration>("Gui", ConfigurationLevel.User, null, true) ?? new GuiConfiguration();
              guiConfiguration.LockTransformationRatio.JobElement = isLocked;
              _markerAPI.ConfigurationManager.SaveConfiguration<GuiConfiguration>(guiConfiguration, "Gui", ConfigurationLevel.User, null, true);
            }

            // Lets the element revert whatever the UI changed, without writing the dialog's
            // values.
            void OnJobElementUICancel()
            {
              jobElement.ShowUICancelCallback(jobElementHolderViewModel.JobElementHolder, ui);
            }

            // Either opens the bitmap manager with its select option hidden, or loads a bitmap
            // directly, embedding it when doEmbed is set.
            void OnBitmapManagerRequestedEvent(bool doEmbed, bool showBitmapManager)
            {
              _bitmapManagerViewModel.DoEmbed = doEmbed;
              if (showBitmapManager)
              {
                _bitmapManagerViewModel.ShowSelect = false;
                _eventAggregator.GetEvent<ShowBitmapManagerEvent>().Publish();
              }
              else
                _bitmapManagerViewModel.OnLoadBitmap(doEmbed);
            }

            // Shows the power-mapping editor modally, seeded with the request's set points,
            // mapping and power limits.
            void OnPowerMappingDialogRequestedEvent(
              BaseMarkableBitmapGraphic.PowerMappingDialogRequest request)
            {
              DialogService.ShowDialog("PowerMapping", new DialogParameters()
              {
                {
                  "InternalTitle",
                  GUIResources.Editpowermapping
                },
                {
                  "ConfirmationType",
                  ConfirmationType.Callback
                },
                {
                  "InitialSetPoints",
                  request.SetPoints
                },
                {
                  "InitialMapping",
                  request.PowerMapping
                },
                {
                  "MinPower",
                  request.MinPower
                },
                {
                  "MaxPower",
                  request.MaxPower
                }
              }, dialogResult =>
              {
                PowerMapping result;
                // When the dialog returns no "PowerMapping" parameter, the request's callback is
                // not invoked at all.
                if (!dialogResult.Parameters.TryGetValue<PowerMapping>("PowerMapping", out result))
                  return;
                // The result goes back as plain arrays: one power value per mapping point, and
                // (pixel value, power) pairs for the set points.
                request.Callback(new BaseMarkableBitmapGraphic.PowerMappingDialogRequest()
                {
                  PowerMapping = result.Mapping.Select<PowerMappingPoint, double>(m => m.Power).ToArray<double>(),
                  SetPoints = result.SetPoints.Select<PowerMappingPoint, (int, double)>(m => (m.PixelValue, m.Power)).ToArray<(int, double)>()
                });
              });
            }


            // A different pen number can resolve to a different pen set. The active set, the
            // saving option and the cloned pen are all rebuilt, so unsaved edits to the previous
            // pen's clone are dropped.
            void OnPenNumberChange(int penNumber)
            {
              if (jobElementSettings != null && jobElementSettings.MarkerPenView != null)
              {
                EditMultiplePensViewModel dataContext = (EditMultiplePensViewModel) jobElementSettings.MarkerPenView.DataContext;
                activePenSet = penNumberResolutionMap[penNumber].Item1?.MarkableConfiguration.MarkerProfile.PenSet ?? JobDefinition.PenSet;
                dataContext.IsJobElementPenSet = activePenSet == jobElementHolderPenSet;
                dataContext.PenSavingOption = (PenSavingOption) (dataContext.IsJobElementPenSet ? 2 : 0);
                ResolveMarkerPenViewModel(penNumber);
                clonedMarkerPenViewModel = CopyMarkerPenViewModel(markerPenViewModel);
                dataContext.MarkerPenViewModel = clonedMarkerPenViewModel;
                jobElementSettings.PenNumberResolutionMap = penNumberResolutionMap;
              }
              if (fillingView == null)
                return;
              fillingView.DefaultPenNumber = penNumber;
            }

            // Builds a detached copy for dialog editing. The MarkerPen goes through CopyFrom so
            // edits don't reach the source, and the copy is marked as cloned and as shown in a
            // dialog.
            MarkerPenViewModel CopyMarkerPenViewModel(MarkerPenViewModel source)
            {
              MarkerPenViewModel markerPenViewModel = _markerPenViewModelFactory();
              markerPenViewModel.PenNumber = source.PenNumber;
              markerPenViewModel.MarkerPen = new MarkerPen().CopyFrom(source.MarkerPen);
              markerPenViewModel.ResolvedMarkerPen = source.ResolvedMarkerPen;
              markerPenViewModel.IsCloned = true;
              markerPenViewModel.HasUserPermission = source.HasUserPermission;
              markerPenViewModel.IsInDialog = true;
              return markerPenViewModel;
            }

            // Reuses the shared pen-set view model's entry only when the shared active set is the
            // same object as activePenSet. Otherwise a new view model is built from the resolving
            // pen set, or from an empty MarkerPen when the number or pen is missing.
            void ResolveMarkerPenViewModel(int penNumber)
            {
              markerPenViewModel = _sharedPenSetService.ActivePenSetViewModel.PenSet == activePenSet ? _sharedPenSetService.ActivePenSetViewModel.MarkerPenViewModels.FirstOrDefault<MarkerPenViewModel>(x => x.PenNumber == penNumber) : null;
              if (markerPenViewModel == null)
              {
                MarkerPen markerPen;
                if (penNumberResolutionMap.ContainsKey(penNumber))
                {
                  PenSet penSet = penNumberResolutionMap[penNumber].Item1?.MarkableConfiguration.MarkerProfile.PenSet ?? JobDefinition.PenSet;
                  markerPen = !penSet.PenMap.ContainsKey(penNumber) ? new MarkerPen() : penSet[penNumber];
                }
                else
                  markerPen = new MarkerPen();
                // Pen number 0 takes its resolved pen from topPenSet's default pen; any other
                // number takes the third item of its resolution map entry.
                MarkerPen resolvedMarkerPen = penNumber == 0 ? topPenSet.DefaultPen : penNumberResolutionMap[penNumber].Item3;
                markerPenViewModel = _markerPenViewModelFactory();
                markerPenViewModel.PenNumber = penNumber;
                markerPenViewModel.MarkerPen = markerPen;
                markerPenViewModel.ResolvedMarkerPen = resolvedMarkerPen;
              }
              // Permission is refreshed on every call, including for reused view models.
              markerPenViewModel.HasUserPermission = HasUserEditPensPermission;
            }

            // Writes the edited clone back and returns true when a pen was added to a pen set.
            // Option 2 targets the holder's pen set; any other option targets activePenSet.
            bool HandlePensChanged(int penSavingOption)
            {
              bool penSetSaved = false;
              PenSet penSet = penSavingOption == 2 ? jobElementHolderPenSet : activePenSet;
              if (markerPenViewModel != null && clonedMarkerPenViewModel != null)
              {
                MarkerPen markerPen = clonedMarkerPenViewModel?.MarkerPen;
                int penNumber;
                if (!(markableJobElement is BaseMarkableJobElement markableElement))
                {
                  if (jobElementSettings == null)
                    penNumber = 1;
                  else
                    penNumber = jobElementSettings.PenNumber;
                }
                else
                  penNumber = markableElement.PenNumber;
                // Option 1 adds the pen under a new number one above the highest key, and an
                // element with a pen number is switched to it. Example: keys 1, 2 and 5 give pen
                // 6. The pen set must already hold at least one pen, since Max on an empty map
                // throws.
                if (penSavingOption == 1)
                {
                  int key = penSet.PenMap.Max<KeyValuePair<int, MarkerPen>>(x => x.Key) + 1;
                  penSet.AddPen(key, new MarkerPen().CopyFrom(markerPen));
                  penNumber = key;
                  if (markableJobElement is BaseMarkableJobElement newPenJobElement)
                    newPenJobElement.PenNumber = key;
                }
                // When the target set is the one shown in the shared pen-set view and that view
                // already has the number, the existing view model takes the edited values.
                // Otherwise the pen is added to the set, which counts as saved.
                if (_sharedPenSetService.ActivePenSetViewModel.PenSet == penSet)
                {
                  if (_sharedPenSetService.ActivePenSetViewModel.MarkerPenViewModels.Any<MarkerPenViewModel>(x => x.PenNumber == penNumber))
                  {
                    markerPenViewModel?.ReplaceWith(markerPen);
                  }
                  else
                  {
                    penSetSaved = true;
                    penSet.AddPen(penNumber, markerPen);
                  }
                }
                else
                {
                  penSetSaved = true;
                  penSet.AddPen(penNumber, markerPen);
                }
              }
              return penSetSaved;
            }

            // Reports fillings when the view says so, or when any layer of the graphic holds a
            // filling profile.
            void OnFillingViewHasFillingsChanged(bool hasFilling)
            {
              _activeSharedMarkableJobElementSettingsView.HasFilling = hasFilling || vectorGraphic.VectorGraphicEngine.Layers.Any<VectorGraphicLayer>(x => x.GetAllFillingProfiles().Any<BaseFillingProfile>());
            }

            // Looks for the controller's view model first among the IO controllers, then among the
            // scan controllers whose IO controller is this one. If neither matches, it publishes a
            // temporary view model built from the controller itself. Every view model in the scan
            // group is assumed to hold a BaseScanController.
            void ShowPortView(BaseIOController ioController)
            {
              DeviceControllerGroupViewModel ioControllerGroupViewModel = _deviceControllerService.AllDeviceControllerViewModels.FirstOrDefault<DeviceControllerGroupViewModel>(deviceGroup => deviceGroup.InterfaceType == typeof (BaseIOController));
              DeviceControllerViewModel controllerViewModel = ioControllerGroupViewModel?.DeviceControllerViewModels.FirstOrDefault<DeviceControllerViewModel>(viewModel => viewModel.DeviceController == ioController);
              if (controllerViewModel == null)
              {
                DeviceControllerGroupViewModel scanControllerGroupViewModel = _deviceControllerService.AllDeviceControllerViewModels.FirstOrDefault<DeviceControllerGroupViewModel>(deviceGroup => deviceGroup.InterfaceType == typeof (BaseScanController));
                controllerViewModel = scanControllerGroupViewModel?.DeviceControllerViewModels.FirstOrDefault<DeviceControllerViewModel>(viewModel => ((BaseScanController) viewModel.DeviceController).IOController == ioController);
              }
              if (controllerViewModel == null)
                controllerViewModel = new DeviceControllerViewModel()
                {
                  DeviceController = ioController,
                  IsDefault = false,
                  ShortLabel = ioController.PluginMetadata.ShortLabel,
                  IsConnected = ioController.IsConnected
                };
              _eventAggregator.GetEvent<ShowDeviceUIRequested>().Publish(controllerViewModel);
            }

            void DisposeUI()
            {
              // Published with the same view payload as the creating event, so subscribers can
              // pair them up.
              _eventAggregator.GetEvent<JobElementUIClosing>().Publish((this, (object) ui.CustomSettingsView as BaseBindableView));
              if (jobElement is BaseImageProcessingAutomation imageProcessingAutomation)
                imageProcessingAutomation.ImageProcessingElementUIRequested -= new Action<BaseImageProcessingAutomation, object, BaseImageProcessingElement, int, Action<BaseImageProcessingElement>>(OnImageProcessingElementUIRequested);
              if (ui.CustomSettingsView is JobElementSettingsHolderView customSettingsView)
              {
                customSettingsView.ActiveTabIndexChanged -= new Action<int>(SelectedTabItemChanged);
                customSettingsView.PenNumberChanged -= new Action<int>(OnPenNumberChange);
                // Clearing the active shared views stops later calls from reaching a closed
                // dialog's views.
                _activeSharedMarkableJobElementSettingsView = null;
                _activeSharedFlowJobElementSettingsView = null;
              }
              if (jobElement is BaseWritePortAutomation baseWritePortAutomation)
                baseWritePortAutomation.ShowControllerUIDelegate = null;
              if (vectorGraphic != null && vectorGraphic.IsFillable)
              {
                _subDialogService.Caller = null;
                if (fillingView != null)
                {
                  // The filling view's delegates and resolution map are cleared so that it no
                  // longer refers to this dialog's pen data.
                  fillingView.EditPenDelegate = null;
                  fillingView.PenNumberChangedDelegate = null;
                  fillingView.PenNumberResolutionMap = null;
                  fillingView.HasFillingsChanged -= new Action<bool>(OnFillingViewHasFillingsChanged);
                }
              }
              BaseMarkableBitmapGraphic markableBitmapGraphic = jobElement as BaseMarkableBitmapGraphic;
              if (markableBitmapGraphic != null)
              {
                markableBitmapGraphic.BitmapManagerRequested -= new Action<bool, bool>(OnBitmapManagerRequestedEvent);
                markableBitmapGraphic.PowerMappingDialogRequested -= new Action<BaseMarkableBitmapGraphic.PowerMappingDialogRequest>(OnPowerMappingDialogRequestedEvent);
              }
              // The element's own UI cleanup runs last, after every handler of this dialog has
              // been removed.
              jobElement.DisposeUI(ui);
            }

            // Tracks the visible tab while the dialog is open; OnUIResult reads it from the
            // settings view again when the dialog closes.
            void SelectedTabItemChanged(int index)
            {
                _activeIndex = index;
            }


        }
    }

}
