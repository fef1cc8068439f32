/*
 * Keeps the job tree's pen set panel in step with the current selection by walking a selected
 * holder's parent chain, filling a SharedPenSetRefreshingEventArgs with names, up/down navigation
 * flags and pen numbers in use, and publishing RefreshSharedPenSetEvent. The same partial class
 * also renames holders, either inline or through a bulk dialog with optional numbering. It
 * rebuilds the root view-model list when the job changes, raises change notifications for
 * job-level bindings, and re-notifies the metafile list through a recursive holder search. It
 * opens the tool dialogs and inserts root elements, layers and paths while recording compound undo
 * mementos.
 */
using GlmSharp;
using GongSolutions.Wpf.DragDrop;
using Microsoft.Win32;
using Newtonsoft.Json;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using QuickConverter;
using OBNELIN.Marker.Assets;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.ScanHead;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.Events;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.Marker.GUI.Common.JobItems;
using OBNELIN.Marker.GUI.Common.Services;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.GUI.Plugin.Events;
using OBNELIN.Marker.GUI.Plugin.Services;
using OBNELIN.Marker.GUI.Plugin.Views;
using OBNELIN.Marker.GUI.Renderer2D.Services;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Profile;
using OBNELIN.Marker.UndoRedo;
using OBNELIN.Marker.VectorGraphicElement;
using SkiaSharp;
using SkiaSharp.Views.WPF;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Unity;

namespace OBNELIN.Marker.GUI.Renderer2D.Views
{
    public partial class JobDefinitionViewModel : BindableBase, IDragSource, IDropTarget 
    {
        #region PenSet

        /// <summary>
        /// Moves the pen set view to the holder that owns the requested pen set. Toggle mode climbs
        /// from the selection to the first holder carrying that pen set and shows its parent.
        /// Otherwise it climbs to the holder whose parent carries it. Example with chain C→B→A,
        /// where A is a root: toggle on B's pen set stops at B and shows A with B below. Non-toggle
        /// on A's pen set stops at B and shows B with C below and A above.
        /// </summary>
        private void OnPenSetSwitching((PenSetViewModel penSetViewModel, bool isToggleMode, bool forceRefresh) eventArgs)
        {
            var (penSetViewModel, isToggleMode, forceRefresh) = eventArgs;
            // Zero selected items, or items spread over different holders, make the lookup return
            // null, so switching then fails with an exception.
            var selectedJobElementHolder = GetSinglySelectedJobElementHolder() ?? throw new ApplicationException("There is no valid selected item.");
            var jobElementHolder = selectedJobElementHolder;
            if (isToggleMode)
            {
                // Ends at null when no holder in the chain carries the requested pen set.
                while (jobElementHolder != null && jobElementHolder.MarkableConfiguration.MarkerProfile.PenSet != penSetViewModel.PenSet)
                {
                    jobElementHolder = jobElementHolder.Parent;
                }
                var upJobElementHolder = jobElementHolder?.Parent;
                // A match at root level, or no match at all, has no holder above it, so the
                // job-level view is shown instead.
                if (upJobElementHolder == null)
                {
                    RefreshJobPenSet(selectedJobElementHolder, jobElementHolder, forceRefresh, false);
                }
                else
                {
                    DoRefreshJobElementPenSet(selectedJobElementHolder, upJobElementHolder, jobElementHolder, upJobElementHolder.Parent, true, forceRefresh, false);
                }
            }
            else
            {
                JobElementHolder downJobElementHolder = null;
                // The holder never becomes null here: it starts from the non-null selection and
                // only moves to a non-null parent.
                while (jobElementHolder.Parent != null && jobElementHolder.Parent.MarkableConfiguration.MarkerProfile.PenSet != penSetViewModel.PenSet)
                {
                    downJobElementHolder = jobElementHolder;
                    jobElementHolder = jobElementHolder.Parent;
                }
                DoRefreshJobElementPenSet(selectedJobElementHolder, jobElementHolder, downJobElementHolder, jobElementHolder.Parent, true, forceRefresh, false);
            }
        }
        
        /// <summary>
        /// Shows the job's own pen set as the top of the chain, so CanGoUp is false and the
        /// category is "JOB". BasePenSetID carries the stored pen set's ID only when a system pen
        /// set has the same ID; otherwise it is Guid.Empty. The selected object's name is appended
        /// only when there is a selection.
        /// </summary>
        private void RefreshJobPenSet(JobElementHolder selectedJobElementHolder, JobElementHolder downJobElementHolder, bool isToggle, bool forceRefresh)
        {
            _sharedPenSetService.ActivePenSet = JobDefinition.PenSet;
            var resolvedPenSet = _penResolutionService.GetTopPenSet(JobDefinition);
            string downName = downJobElementHolder == null? string.Empty: downJobElementHolder.JobElement.PluginMetadata.ShortLabel;

            var eventArgs = new SharedPenSetRefreshingEventArgs
            {
                PenSetName = JobDefinition.Label + (selectedJobElementHolder != null ? " - Actual object: " + selectedJobElementHolder.JobElement.PluginMetadata.ShortLabel : string.Empty),
                PenSetCategory = "JOB",
                ResolvedPenSet = resolvedPenSet,
                BasePenSetID = _systemPenSetService.PenSetViewModels.Any(x => x.PenSet.ID == JobDefinition.StoredPenSet.ID) ? JobDefinition.StoredPenSet.ID : Guid.Empty,
                UpName = string.Empty,
                DownName = downName,
                CanGoUp = false,
                CanGoDown = downJobElementHolder != null,
                IsToggle = isToggle,
                ForceRefresh = forceRefresh
            };
            // Pens of the selected items go into the contour and filling sets, and pens of all
            // other items go into the "Other" sets. Both must be filled before the event is
            // published.
            MarkPensInUse(eventArgs);
            MarkOtherPensInUse(eventArgs);
            _eventAggregator.GetEvent<RefreshSharedPenSetEvent>().Publish(eventArgs);
        }

        /// <summary>
        /// Clears the root selection flag, then shows the nearest parent that has a non-default
        /// pen. When there is none, it falls back to the job level. The selection may be null here,
        /// and RefreshJobPenSet handles that by omitting the object name.
        /// </summary>
        private void RefreshJobElementPenSet(bool forceRefresh)
        {
            IsRootSelected = false;
            var jobElementHolder = GetSinglySelectedJobElementHolder();
            var parentWithMonochromaticPen = _penResolutionService.FindParentWithNonDefaultPen(jobElementHolder);
            if (parentWithMonochromaticPen == null)
            {
                RefreshJobPenSet(jobElementHolder, null, true, forceRefresh);
            }
            else
            {
                // Upward navigation is disabled and no down or up holder is given, so only the
                // found parent itself is shown.
                DoRefreshJobElementPenSet(jobElementHolder, parentWithMonochromaticPen, null, null, false, true, forceRefresh);
            }
        }

        /// <summary>
        /// Fills the event for one holder's pen set: it makes that pen set active and resolves it
        /// against the job's top pen set. A null holder clears the active pen set and publishes an
        /// empty event. The selected holder must not be null, because its element type is read
        /// below in every case.
        /// </summary>
        private void DoRefreshJobElementPenSet(JobElementHolder selectedJobElementHolder, JobElementHolder jobElementHolder, JobElementHolder downJobElementHolder, JobElementHolder upJobElementHolder, bool canGoUp, bool isToggle, bool forceRefresh)
        {
            SharedPenSetRefreshingEventArgs eventArgs;
            if (jobElementHolder != null)
            {
                var penSet = jobElementHolder.MarkableConfiguration.MarkerProfile.PenSet;
                _sharedPenSetService.ActivePenSet = penSet;
                var resolvedPenSet = jobElementHolder.ResolvePenSet(_penResolutionService.GetTopPenSet(JobDefinition, false), false);
                // With no holder above, the up target is named after the job itself.
                var upName = upJobElementHolder == null ? JobDefinitionLabel : upJobElementHolder.JobElement.PluginMetadata.ShortLabel;
                string downName = downJobElementHolder == null? string.Empty: downJobElementHolder.JobElement.PluginMetadata.ShortLabel;

                eventArgs = new SharedPenSetRefreshingEventArgs
                {
                    PenSetName = jobElementHolder.JobElement.PluginMetadata.ShortLabel + (selectedJobElementHolder != jobElementHolder ? " - Actual object: " + selectedJobElementHolder.JobElement.PluginMetadata.ShortLabel : string.Empty),
                    PenSetCategory = jobElementHolder.JobElement is BaseFlowJobElement ? "CONTAINER" : "OBJECT",
                    ResolvedPenSet = resolvedPenSet,
                    BasePenSetID = _systemPenSetService.PenSetViewModels.Any(x => x.PenSet.ID == JobDefinition.StoredPenSet.ID) ? JobDefinition.StoredPenSet.ID : Guid.Empty,
                    UpName = upName,
                    DownName = downName,
                    CanGoUp = canGoUp,
                    CanGoDown = downJobElementHolder != null,
                    IsToggle = isToggle,
                    ForceRefresh = forceRefresh
                };
                // Pens used by unselected items are collected only when a container is shown.
                if (jobElementHolder.JobElement is BaseFlowJobElement)
                {
                    MarkOtherPensInUse(eventArgs);
                }
            }
            else
            {
                _sharedPenSetService.ActivePenSet = null;
                eventArgs = new SharedPenSetRefreshingEventArgs();
            }
            // The selection's own pens are marked only when the selected element is not a
            // container.
            if (selectedJobElementHolder.JobElement is not BaseFlowJobElement)
            {
                MarkPensInUse(eventArgs);
            }
            
            _eventAggregator.GetEvent<RefreshSharedPenSetEvent>().Publish(eventArgs);
        }
        
        /// <summary>
        /// Returns the single holder the selection refers to, or null. One selected item gives its
        /// holder. Several items give a holder only when they all share it and none is a
        /// SelectedJobElementHolder, for example two paths of one holder. Paths from two holders,
        /// or an empty selection, give null.
        /// </summary>
        private JobElementHolder GetSinglySelectedJobElementHolder()
        {
            JobElementHolder jobElementHolder = null;
            if (_jobDefinitionService.SelectedItems.Count == 1)
            {
                jobElementHolder = _jobDefinitionService.SelectedItems[0].JobElementHolder;
            }
            else
            {
                foreach (var item in _jobDefinitionService.SelectedItems)
                {
                    if (item is SelectedJobElementHolder)
                        return null;

                    if (jobElementHolder != null && jobElementHolder != item.JobElementHolder)
                        return null;

                    jobElementHolder = item.JobElementHolder;
                }
            }

            return jobElementHolder;
        }

        /// <summary>
        /// Adds, for each selected item that has a registered view model, the contour and filling
        /// pen numbers it reports. Items missing from the map are skipped.
        /// </summary>
        private void MarkPensInUse(SharedPenSetRefreshingEventArgs eventArgs)
        {
            ObservableCollection<BaseSelectedJobItem> selectedItems = _jobDefinitionService.SelectedItems;
            foreach (var selectedItem in selectedItems)
            {
                if (!_jobItemHolderService.JobItemHolderMap.ContainsKey(selectedItem))
                {
                    continue;
                }

                var jobItem = _jobItemHolderService.JobItemHolderMap[selectedItem];
                var (contourPenNumbers, fillingPenNumbers) = jobItem.FindPensInUse();
                eventArgs.ContourPenNumbers.UnionWith(contourPenNumbers);
                eventArgs.FillingPenNumbers.UnionWith(fillingPenNumbers);
            }
        }
        
        /// <summary>
        /// Collects the pens of every registered item that is not selected. The keys are copied
        /// into an array first, so the loop does not enumerate the map's live key collection.
        /// </summary>
        private void MarkOtherPensInUse(SharedPenSetRefreshingEventArgs eventArgs)
        {
            ObservableCollection<BaseSelectedJobItem> selectedItems = _jobDefinitionService.SelectedItems;
            BaseSelectedJobItem[] keys = _jobItemHolderService.JobItemHolderMap.Keys.ToArray();
            foreach (var key in keys)
            {

                if (selectedItems.Contains(key))
                {
                    continue;
                }

                var jobItem = _jobItemHolderService.JobItemHolderMap[key];
                var (contourPenNumbers, fillingPenNumbers) = jobItem.FindPensInUse();
                eventArgs.OtherContourPenNumbers.UnionWith(contourPenNumbers);
                eventArgs.OtherFillingPenNumbers.UnionWith(fillingPenNumbers);
            }
        }
        
        #endregion
        
        #region Rename
        
        /// <summary>
        /// An empty selection does nothing, and a single item switches to inline editing. For
        /// several items, a dialog with a name box and a "unique" checkbox is built. The name box
        /// is prefilled from the passed holder's label.
        /// </summary>
        private void RenameJobElement(JobElementHolderViewModel selectedHolder)
        {
            if (!SelectedJobItems.Any()) return;
            if (SelectedJobItems.Count() == 1)
            {
                selectedHolder.IsEditing = true;
                return;
            }

            var root = new Grid
            {
                Margin = new Thickness(5, 5, 5, 0)
            };
            root.RowDefinitions.Add(new RowDefinition{Height = GridLength.Auto});
            root.RowDefinitions.Add(new RowDefinition{Height = GridLength.Auto});
            root.ColumnDefinitions.Add(new ColumnDefinition{Width = GridLength.Auto});
            root.ColumnDefinitions.Add(new ColumnDefinition{Width = new GridLength(1, GridUnitType.Star)});

            root.Children.Add(new Label
            {
                Content = GUIResources.Name
            });

            var textBox = new TextBox
            {
                Text = selectedHolder.Label
            };
            Grid.SetColumn(textBox, 1);
            root.Children.Add(textBox);

            var label = new Label
            {
                Content = GUIResources.Unique
            };
            Grid.SetRow(label, 1);
            root.Children.Add(label);

            var checkbox = new CheckBox();
            Grid.SetRow(checkbox, 1);
            Grid.SetColumn(checkbox, 1);
            root.Children.Add(checkbox);
            
            var dialogParameters = new DialogParameters
            {
                { "InternalTitle", GUIResources.Rename },
                { "Content", root },
                { "ConfirmationType", ConfirmationType.Save }
            };
            // The dialog is shown through the application dispatcher; when there is no current
            // Application, nothing is shown.
            Application.Current?.Dispatcher.Invoke(() =>
            {
                DialogService.ShowDialog("GeneralDialog",
                    dialogParameters,
                    x =>
                    {
                        // Only the first action (index 0, the save action) applies the rename. A
                        // missing index or any other choice leaves the labels unchanged.
                        if (!x.Parameters.TryGetValue("SelectedActionIndex", out int selectedActionIndex) || selectedActionIndex != 0)
                        {
                            return;
                        }

                        string text = textBox.Text;
                        bool isSortByIndex = checkbox.IsChecked.GetValueOrDefault();
                        int i = 1;
                        // Only element holder view models are renamed; layers and paths in the
                        // selection are skipped. They are ordered by their index among their
                        // siblings, or in the root list when they have no parent. Ties keep
                        // selection order because OrderBy is stable. Example: name "Part" with the
                        // box ticked on three items gives Part_1, Part_2 and Part_3.
                        foreach (JobElementHolderViewModel item in SelectedJobItems.OfType<JobElementHolderViewModel>().OrderBy(item => item.Parent?.ChildJobElementHolderViewModels.IndexOf(item) ?? JobElementHolderViewModels.IndexOf(item)))
                        {
                            string newText = text;
                            if (isSortByIndex)
                            {
                                // Index is set starting from 1.
                                newText += $"_{i++}";
                            }
                            // The label is written to the element's plugin metadata.
                            // RefreshShortLabel then updates the shown text from it.
                            item.Item.JobElementHolder.JobElement
                                .PluginMetadata.ShortLabel = newText;
                            item.RefreshShortLabel();
                        }
                    });
            });
        }
        
        #endregion

        #region Group

        /// <summary>
        /// Group and Ungroup both forward to the same handler, told apart only by the flag.
        /// </summary>
        private void Group() => OnJobItemGrouping(true);

        private void Ungroup() => OnJobItemGrouping(false);

        #endregion
        
        #region JobDefinition

        /// <summary>
        /// Re-raises the job-level bindings first. Then it either selects the root or refreshes the
        /// pen set view for the current selection.
        /// </summary>
        private void OnJobRefreshing(bool switchToRoot)
        {
            OnJobSettingsRefreshing();
            if (switchToRoot)
            {
                DoSelectRoot(false);
            }
            else
            {
                RefreshJobElementPenSet(false);
            }
        }
        
        /// <summary>
        /// Rebuilds the root list from the active job: it clears the list and selects the root.
        /// Each root holder gets a view model, created through the container only when the map has
        /// none for it. Afterwards it re-raises the job bindings and reopens the settings or bitmap
        /// manager panels if they were showing.
        /// </summary>
        private void OnJobChanged()
        {
            JobElementHolderViewModels.Clear();
            
            DoSelectRoot(false);
            
            UpdateShownUI();
            
            foreach (var jobElementHolder in _jobDefinitionService.ActiveJobDefinition.JobElements)
            {
                // Checks every map key so that an existing view model is reused and no second one
                // is created for the same holder.
                if (_jobItemHolderService.JobItemHolderMap.All(x => x.Key.JobElementHolder != jobElementHolder))
                {
                    var viewModel = _container.Resolve<JobElementHolderViewModel>();
                    viewModel.JobElementHolder = jobElementHolder;
                    _jobItemHolderService.JobItemHolderMap[viewModel.Item] = viewModel;
                }
                // The lookup builds a new key object, so it finds the entry stored above only
                // through the key type's equality comparison.
                JobElementHolderViewModels.Add((JobElementHolderViewModel) _jobItemHolderService.JobItemHolderMap[new SelectedJobElementHolder{JobElementHolder = jobElementHolder, VectorGraphicElement = jobElementHolder}]);
            }
            
            OnJobSettingsRefreshing();

            if (_isShowingJobSettingsUI)
            {
                ConfigureJob();
            }
            
            if (_isShowingBitmapManagerUI)
            {
                ShowBitmapManager();
            }
        }

        /// <summary>
        /// Notifies all job-level properties the view binds to, so they are re-read after the job
        /// or its settings change.
        /// </summary>
        private void OnJobSettingsRefreshing()
        {
            RaisePropertyChanged(nameof(JobDefinitionLabel));
            RaisePropertyChanged(nameof(DeviceControllerViewModels));
            RaisePropertyChanged(nameof(Executions));
            RaisePropertyChanged(nameof(MotfEnabled));
            RaisePropertyChanged(nameof(WorkspaceConfiguration));
            RaisePropertyChanged(nameof(StoredPenSet));
            RaisePropertyChanged(nameof(HasLinkToSystemPenSet));
        }

        /// <summary>
        /// Rebuilding the settings panel keeps it in step with the new label while it is open.
        /// </summary>
        private void OnJobLabelChanged(string jobLabel)
        {
            RaisePropertyChanged(nameof(JobDefinitionLabel));
            if (_isShowingJobSettingsUI)
            {
                ConfigureJob();
            }
        }

        #endregion

        #region MetafileCommandList

        /// <summary>
        /// Searches every root holder and, recursively, the children of container elements for the
        /// given element. A "Visibility" change is raised for each match. The search does not stop
        /// at the first match, and children of non-container elements are never visited.
        /// </summary>
        private void OnMetafileCommandListRefreshing(BaseMarkableVectorGraphic jobElement)
        {
            foreach (var rootHolder in _jobDefinitionService.ActiveJobDefinition.JobElements)
            {
                CheckCommandListRefresh(rootHolder);
            }
            return;

            void CheckCommandListRefresh(JobElementHolder holder)
            {
                if (holder.JobElement == jobElement)
                {
                    //Refreshes the metafile list.
                    RaisePropertyChanged("Visibility");
                }
                if (holder.JobElement is not BaseFlowJobElement)
                {
                    return;
                }
                foreach (var childHolder in holder.Children)
                {
                    CheckCommandListRefresh(childHolder);
                }
            }
        }
        #endregion

        #region ShowStandAloneManager

        /// <summary>
        /// Opens the manager without blocking and without a result callback. OK and Cancel end the
        /// interaction, while Apply does not, so it can be pressed repeatedly.
        /// </summary>
        private void ShowStandAloneManager()
        {
            var actions = new List<ConfirmationAction>(3)
            {
                new()
                {
                    Title = OBNELIN.Marker.GUI.Common.Properties.GUIResources.Dashok,
                    IsInteractionEnd = true,
                    IsDefaultHandler = true,
                },
                new()
                {
                    Title = OBNELIN.Marker.GUI.Common.Properties.GUIResources.Dashcancel,
                    IsInteractionEnd = true,
                    IsCancelHandler = true
                },
                new()
                {
                    Title = OBNELIN.Marker.GUI.Common.Properties.GUIResources.Dashapply,
                    IsInteractionEnd = false,
                    IsCancelHandler = false
                }
            };
            var dialogParameters = new DialogParameters
            {
                { "ConfirmationType", ConfirmationType.Custom },
                { "Actions", actions }
            };
            DialogService.Show("ShowStandAloneManagerRequest", dialogParameters, null);
        }

        #endregion

        #region ShowRDMLineProfilerManager

        /// <summary>
        /// Uses the same OK, Cancel and Apply actions, then publishes the bounds and apply callback
        /// after the dialog has been opened.
        /// </summary>
        private void ShowRDMLineProfilerManager((dvec2 minBound, dvec2 maxBound, Action apply) parameters)
        {
            var actions = new List<ConfirmationAction>(3)
            {
                new()
                {
                    Title = OBNELIN.Marker.GUI.Common.Properties.GUIResources.Dashok,
                    IsInteractionEnd = true,
                    IsDefaultHandler = true,
                },
                new()
                {
                    Title = OBNELIN.Marker.GUI.Common.Properties.GUIResources.Dashcancel,
                    IsInteractionEnd = true,
                    IsCancelHandler = true
                },
                new()
                {
                    Title = OBNELIN.Marker.GUI.Common.Properties.GUIResources.Dashapply,
                    IsInteractionEnd = false,
                    IsCancelHandler = false
                }
            };
            var dialogParameters = new DialogParameters
            {
                { "ConfirmationType", ConfirmationType.Custom },
                { "Actions", actions }
            };
            DialogService.Show("ShowRDMLineProfilerManagerRequest", dialogParameters, null);
            _eventAggregator.GetEvent<UpdateRDMLineProfilerPositionsEvent>().Publish(parameters);
        }

        #endregion
        
        #region ShowLaserDiagnostics

        /// <summary>
        /// Opens the diagnostics dialog modally with empty parameters and no result callback.
        /// </summary>
        private void ShowLaserDiagnostics()
        {
            var dialogParameters = new DialogParameters();
            DialogService.ShowDialog("ShowLaserDiagnosticsRequest", dialogParameters, null);
        }

        #endregion

        #region ShowFocusTester

        /// <summary>
        /// Hands the bias collection and scan head to the modal dialog unchanged.
        /// </summary>
        private void ShowFocusTester((ObservableCollection<double> Bias, BaseScanHead ScanHead) tuple)
        {
            DialogService.ShowDialog("ShowFocusTesterRequest", new DialogParameters
            {
                { "Bias", tuple.Bias },
                { "ScanHead", tuple.ScanHead }
            }, null);
        }

        #endregion
        
        #region ShowErrorHandling

        private void ShowErrorHandling()
        {
            // Loads the file-level GUI configuration, falling back to defaults when none is
            // stored, and copies it into a new instance that the dialog works on.
            var guiConfiguration = new GuiConfiguration()
                .CopyFrom(_markerAPI.ConfigurationManager.LoadConfiguration<GuiConfiguration>("Gui", ConfigurationLevel.File) 
                          ?? new GuiConfiguration());
            var actions = new List<ConfirmationAction>(3)
            {
                new()
                {
                    Title = OBNELIN.Marker.GUI.Common.Properties.GUIResources.Dashok,
                    IsInteractionEnd = true,
                    IsDefaultHandler = true,
                },
                new()
                {
                    Title = OBNELIN.Marker.GUI.Common.Properties.GUIResources.Dashcancel,
                    IsInteractionEnd = true,
                    IsCancelHandler = true
                },
                new()
                {
                    Title = OBNELIN.Marker.GUI.Common.Properties.GUIResources.Dashapply,
                    IsInteractionEnd = false,
                    IsCancelHandler = false
                }
            };
            var dialogParameters = new DialogParameters
            {
                { "ErrorHandlingConfig", guiConfiguration.ErrorHandling },
                { "Actions", actions }
            };
            // Action index 1 is Cancel and skips saving, as does a missing index. OK (0) and Apply
            // (2) both save the whole configuration, which holds the ErrorHandling object handed
            // to the dialog. Apply keeps the dialog open, so it can save several times.
            DialogService.Show("ShowErrorHandlingRequest", dialogParameters, x =>
            {
                if (!x.Parameters.TryGetValue("SelectedActionIndex", out int selectedActionIndex) 
                    || selectedActionIndex == 1)
                {
                    return;
                }
                _markerAPI.ConfigurationManager.SaveConfiguration(
                    guiConfiguration, 
                    "Gui", 
                    Configuration.ConfigurationLevel.File);
            });
        }

        #endregion
        
        #region Add

        /// <summary>
        /// A null memento list is replaced by an empty one, so the insert's undo steps are always
        /// gathered into one compound entry named after the element. The workspace is refreshed
        /// afterwards.
        /// </summary>
        private void OnRootJobElementAdding(JobElementHolder jobElementHolder, IList<IMemento<JobDefinition>> mementos)
        {
            mementos ??= new List<IMemento<JobDefinition>>();
            SmartInsertJobElement(jobElementHolder, true, true, mementos);
            _mementoService.AddCompoundMemento(UndoRedoManager, mementos, "insert " + jobElementHolder.JobElement.PluginMetadata.ShortLabel);

            _eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish((false, false));
        }

        /// <summary>
        /// A new layer goes right after the last selected layer, and a new path right after the
        /// last selected path, in the same parent. Example: a selected layer at index 2 gives a new
        /// layer at index 3. A layer is inserted only when something is selected. A path requires a
        /// selected PathViewModel, because Last throws otherwise.
        /// </summary>
        private void OnVectorGraphicElementAdding(BaseVectorGraphicElement vectorGraphicElement)
        {
            var selectedItems = SelectedJobItems.ToList();

            IList<IMemento<JobDefinition>> mementos = new List<IMemento<JobDefinition>>();
            if (vectorGraphicElement is VectorGraphicLayer layer)
            {
                if (selectedItems.Count > 0)
                {
                    var layerViewModel = selectedItems.OfType<LayerViewModel>().Last();
                    // Inserting layers at the next index of the current layer.
                    var (_, parentIndex) = GetParent(layerViewModel);

                    // Auto-insert a new layer and fix the index
                    var newLayerViewModel = DoInsertLayer(layerViewModel.JobElementHolderViewModel, parentIndex + 1, layer);
                    mementos.Add(CreateAddLayerMemento(newLayerViewModel, parentIndex + 1, true));

                    SelectViewModel(newLayerViewModel);
                }
            }
            else if (vectorGraphicElement is VectorGraphicPath path)
            {
                var pathViewModel = selectedItems.OfType<PathViewModel>().Last();
                // Inserting paths at the next index of the current path.
                var (_, parentIndex) = GetParent(pathViewModel);

                // Auto-insert a new path and fix the index
                var newPathViewModel = DoInsertPath((LayerViewModel) pathViewModel.Parent, parentIndex + 1, path);
                mementos.Add(CreateAddPathMemento(newPathViewModel, parentIndex + 1, true));

                SelectViewModel(newPathViewModel);
            }

            // The compound memento is recorded even when nothing was inserted and the list is
            // empty.
            _mementoService.AddCompoundMemento(UndoRedoManager, mementos, "insert layer/path");
        }

        /// <summary>
        /// Inserts the element into the job definition at the given index and copies the old
        /// holder's state to the new holder. The view model is inserted at the same index, so the
        /// model and the root list stay aligned.
        /// </summary>
        private JobElementHolderViewModel DoAddRootJobElement(JobElementHolder jobElementHolder, int index)
        {
            var newJobElementHolder = JobDefinition.InsertJobElement(jobElementHolder.JobElement, index);
            TakeOverJobElementHolderState(newJobElementHolder, jobElementHolder);

            return InsertJobElementHolder(JobElementHolderViewModels, newJobElementHolder, index);
        }

        #endregion
    }
}
