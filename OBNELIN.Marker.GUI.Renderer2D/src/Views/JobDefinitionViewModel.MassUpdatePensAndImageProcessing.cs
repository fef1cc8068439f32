/*
 * Supports three jobs on the job definition view model: editing the pens of several job items in
 * one dialog, opening the settings dialog of an image-processing element, and building undo/redo
 * mementos for adding or removing root and child job elements. DoShowMassUpdatePensUI works out,
 * for each item, which pen set owns its pen number and what the fully resolved pen looks like. It
 * merges these into common and masking pens and shows a dialog. The dialog's Apply action and its
 * close callback write the edited pen back into every collected pen set, raise a change on the job
 * definition and call UpdateShownUI. UpdateShownUI reopens whichever dialogs its state fields mark
 * as showing, and the memento callbacks call it after each add or delete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Windows;
using Unity;
using GongSolutions.Wpf.DragDrop;
using GongSolutions.Wpf.DragDrop.Utilities;
using MahApps.Metro.Controls.Dialogs;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.Marker.GUI.Common.JobItems;
using OBNELIN.Marker.GUI.Common.Properties;
using OBNELIN.Marker.GUI.Common.Services;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.GUI.Plugin.Services;
using OBNELIN.Marker.GUI.Renderer2D.Mementos;
using OBNELIN.Marker.GUI.Renderer2D.Services;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.JobElement.ImageProcessing;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.UndoRedo;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.Filling;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using OBNELIN.Shared.GUI;

namespace OBNELIN.Marker.GUI.Renderer2D.Views
{
    public partial class JobDefinitionViewModel : BindableBase, IDragSource, IDropTarget
    {
        #region Private Methods

        private void DoShowMassUpdatePensUI(
            IList<BaseJobItemViewModel> jobItems,
            Func<BaseJobItemViewModel, int> getPenNumberDelegate,
            Action<BaseJobItemViewModel, int> setPenNumberDelegate,
            bool hidePenSavingOption,
            ObrotorDialogService dialogService)
        {
            // Pen map for the whole job, indexed by pen number and carrying a DefaultPen. It is
            // the fallback used to resolve each item's pen in the loop below.
            var penHolderInfoMap = _penResolutionService.GetTopPenSet(this.JobDefinition, true);
            var isFirst = true;

            // Each pen set touched by the selection, with the pen numbers used in it. The Apply
            // action writes the edited pen into every entry, and the HashSet keeps a number from
            // being stored twice when several items share it.
            var penMap = new Dictionary<PenSet, HashSet<int>>();
            // For each item, the pen set that owns its pen and the numbers it uses. The close
            // callback walks this map. The ContainsKey guard below keeps a repeated item from
            // throwing on Add.
            var penNumberMap = new Dictionary<BaseJobItemViewModel, (PenSet, HashSet<int>)>();
            // Stays true only while every item's pen comes from its own holder. It turns false as
            // soon as one item falls back to the job pen set or inherits from another holder.
            var isJobElementPenSet = true;

            // Accumulators filled by the first item and refined by the rest. dirtyStatusMaskingPen
            // is never written in this method, so the dialog receives it as a fresh MarkerPen.
            var commonMarkerPen = new MarkerPen();
            var commonResolvedMarkerPen = new MarkerPen();
            var resolvedMarkerPen = new MarkerPen();
            var valueMaskingPen = new MarkerPen();
            var resolvedValueMaskingPen = new MarkerPen();
            var dirtyStatusMaskingPen = new MarkerPen();

            foreach (var jobItem in jobItems)
            {
                // The holder returned may be the item's own holder or a different one. Null means
                // no holder with a non-default pen was found, so the item uses the job
                // definition's pen set.
                var jobElementHolder = this._penResolutionService.FindParentWithNonDefaultPen(jobItem.JobElementHolderViewModel.JobElementHolder);
                MarkerPen resolvedPenInJobOrDefault;
                PenSet penSet;
                var penNumber = getPenNumberDelegate(jobItem);

                if (jobElementHolder == null)
                {
                    isJobElementPenSet = false;

                    penSet = this.JobDefinition.PenSet;
                    // Resolved pen: a copy of the top pen for this number, with values taken from
                    // the map's default pen by InheritValuesFrom.
                    resolvedPenInJobOrDefault = new MarkerPen().CopyFrom(penHolderInfoMap[penNumber]).InheritValuesFrom(penHolderInfoMap.DefaultPen);
                }
                else
                {
                    // A holder other than the item's own means the pen set is inherited, so the
                    // selection is not purely element-level.
                    if (jobElementHolder != jobItem.JobElementHolderViewModel.JobElementHolder)
                        isJobElementPenSet = false;

                    penSet = jobElementHolder.MarkableConfiguration.MarkerProfile.PenSet;
                    // The fallback handed to ResolvePen is the job's pen for this number with
                    // values inherited from the top pen map.
                    resolvedPenInJobOrDefault = jobElementHolder.ResolvePen(penNumber,
                        new MarkerPen().CopyFrom(this.JobDefinition.PenSet[penNumber]).InheritValuesFrom(penHolderInfoMap[penNumber]),
                        penHolderInfoMap.DefaultPen,
                        true);
                }

                // The pen object stored in the owning set. The close callback later modifies this
                // instance in place.
                var resolvedPen = penSet[penNumber];
                // The item's own pen values, with values inherited from the resolved pen. This is
                // the per-item value compared across the selection.
                var dirtyStatusMaskingPen_Item = new MarkerPen().CopyFrom(resolvedPen).InheritValuesFrom(resolvedPenInJobOrDefault);

                if (!penMap.ContainsKey(penSet))
                    penMap.Add(penSet, new HashSet<int>());

                penMap[penSet].Add(penNumber);

                if (!penNumberMap.ContainsKey(jobItem))
                    penNumberMap.Add(jobItem, (penSet, new HashSet<int>()));
                penNumberMap[jobItem].Item2.Add(penNumber);

                // The first item seeds all accumulators by copying. Later items only compare
                // against them, so the order of jobItems decides the starting values.
                if (isFirst)
                {
                    isFirst = false;
                    commonMarkerPen.CopyFrom(resolvedPen);
                    commonResolvedMarkerPen.CopyFrom(dirtyStatusMaskingPen_Item);
                    resolvedMarkerPen.CopyFrom(resolvedPenInJobOrDefault);
                    valueMaskingPen.CopyFrom(dirtyStatusMaskingPen_Item);
                    resolvedValueMaskingPen.CopyFrom(resolvedPenInJobOrDefault);
                }
                else
                {
                    // Each later item is compared with the running common pen, and the matching
                    // masking pen is passed to CompareWith as its second argument.
                    var currentResolved = new MarkerPen().CopyFrom(resolvedPen).InheritValuesFrom(resolvedPenInJobOrDefault);
                    commonResolvedMarkerPen.CompareWith(currentResolved, valueMaskingPen);

                    var currentResolvedResolved = new MarkerPen().CopyFrom(resolvedPenInJobOrDefault);
                    resolvedMarkerPen.CompareWith(currentResolvedResolved, resolvedValueMaskingPen);
                }
            }

            var forceRerender = false;
            // A fresh ID is stored in a field and passed as the dialog's "ID" parameter.
            this._lastMassUpdatePensUIRequestID = Guid.NewGuid();
            // Actions are OK, Cancel and Apply. OK and Apply are enabled only when the user has
            // edit-jobs permission.
            var actions = new List<ConfirmationAction>(3)
            {
                new ConfirmationAction
                {
                    Title = GUIResources.Dashok,
                    IsInteractionEnd = true,
                    IsDefaultHandler = true,
                    IsEnabled = HasUserEditJobsPermission
                },
                new ConfirmationAction
                {
                    Title = GUIResources.Dashcancel,
                    IsInteractionEnd = true,
                    IsCancelHandler = true
                },
                new ConfirmationAction
                {
                    Title = GUIResources.Dashapply,
                    IsInteractionEnd = false,
                    IsCancelHandler = false,
                    IsEnabled = HasUserEditJobsPermission,
                    Callback = (dialogResult) =>
                    {
                        // Apply writes the dialog's pen number to the first item only. It then
                        // overwrites, with CopyFrom, every collected pen number in every collected
                        // pen set with the dialog's MarkerPen, and the dialog stays open because
                        // IsInteractionEnd is false.
                        setPenNumberDelegate(jobItems.First(), dialogResult.Parameters.GetValue<int>("PenNumber"));
                        foreach (var penSet in penMap)
                        {
                            foreach (var penNumb in penSet.Value)
                            {
                                penSet.Key[penNumb].CopyFrom(dialogResult.Parameters.GetValue<MarkerPen>("MarkerPen"));
                            }
                        }
                        JobDefinition.RaiseObjectChanged();
                        UpdateShownUI();
                    }
                }
            };

            // For a single item, the title uses that item's pen number and its plugin's short
            // label. Otherwise it uses the item count followed by the lower-cased pens label.
            // PenNumber starts at 1 and ForceRerender starts at false.
            var parameters = new DialogParameters
            {
                { "ID", _lastMassUpdatePensUIRequestID },
                { "InternalTitle", GUIResources.Edit + " " + (jobItems.Count == 1 ? string.Format(GUIResources.Penholder0ofholder1, penNumberMap[jobItems.First()].Item2.First(), jobItems.First().JobElementHolderViewModel.JobElementHolder.JobElement.PluginMetadata.ShortLabel) : string.Format("{0} {1}", jobItems.Count, GUIResources.Pens.ToLower())) },
                { "ConfirmationType", ConfirmationType.MassModifyPens },
                { "Actions", actions },
                { "PenNumber", 1 },
                { "MarkerPen", commonMarkerPen },
                { "ResolvedMarkerPen", resolvedMarkerPen },
                { "ForceRerender", forceRerender },
                { "IsCloned", true },
                { "ValueMaskingPen", valueMaskingPen },
                { "ResolvedValueMaskingPen", resolvedValueMaskingPen },
                { "DirtyStatusMaskingPen", dirtyStatusMaskingPen },
                { "AllowNullValue", true },
                { "HasUserPermission", this.HasUserEditJobsPermission },
                { "IsJobElementPenSet", isJobElementPenSet },
                { "JobDefinition", this.JobDefinition },
                { "HidePenSavingOption", hidePenSavingOption }
            };

            // Runs when the dialog closes. If OnMassUpdatePensDialogClosed returns false, nothing
            // is written back.
            dialogService.Show("MassUpdateJobElementPensUIRequest", parameters, dialogResult =>
            {
                if (!OnMassUpdatePensDialogClosed(dialogResult))
                    return;
                var tempCommonMarkerPen = dialogResult.Parameters.GetValue<MarkerPen>("MarkerPen");
                foreach (var jobItem in jobItems)
                {
                    var penSetHolder = penNumberMap[jobItem];
                    foreach (var penNumber in penSetHolder.Item2)
                    {
                        var resolvedPen = penSetHolder.Item1[penNumber];
                        // The ForceRerender value returned by the dialog decides the write-back.
                        // When true, the whole edited pen is copied over each stored pen.
                        // Otherwise InheritValuesFrom is called on each stored pen with the edited
                        // pen as its source.
                        if (dialogResult.Parameters.GetValue<bool>("ForceRerender"))
                        {
                            resolvedPen.CopyFrom(tempCommonMarkerPen);
                        }
                        else
                        {
                            resolvedPen.InheritValuesFrom(tempCommonMarkerPen);
                        }
                    }
                }
                JobDefinition.RaiseObjectChanged();
                UpdateShownUI();
            });
        }

        /// <summary>
        /// Reads the pen number an item uses, falling back up the hierarchy. A layer or path with a
        /// null PenNumber takes its parent's number. For example, a path with null, under a layer
        /// with 3, gives 3. A holder whose element is neither a bitmap nor a vector graphic makes
        /// the cast throw. Unmatched item types and metafile commands other than SetPen keep the
        /// default of 1.
        /// </summary>
        private int GetPenNumberFromJobItem(BaseJobItemViewModel jobItemViewModel)
        {
            var penNumber = 1;

            switch (jobItemViewModel)
            {
                case JobElementHolderViewModel jobElementHolderViewModel:
                    // Bitmap graphics are checked first. Every other holder element is cast to
                    // BaseMarkableVectorGraphic.
                    if (jobElementHolderViewModel.Item.VectorGraphicElement.JobElement is BaseMarkableBitmapGraphic bitmap)
                        penNumber = bitmap.PenNumber;
                    else
                        penNumber = ((BaseMarkableVectorGraphic)jobElementHolderViewModel.Item.VectorGraphicElement.JobElement).PenNumber;
                    break;
                case LayerViewModel layerViewModel:
                    // The parent cast assumes a layer always sits under a
                    // JobElementHolderViewModel.
                    penNumber = layerViewModel.Item.VectorGraphicElement.PenNumber ?? ((BaseMarkableVectorGraphic)((JobElementHolderViewModel)layerViewModel.Parent).Item.VectorGraphicElement.JobElement).PenNumber;
                    break;
                case PathViewModel pathViewModel:
                    // Chain is path, then layer, then holder, assuming a path's parent is a layer
                    // whose parent is a holder.
                    penNumber = pathViewModel.Item.VectorGraphicElement.PenNumber ?? ((LayerViewModel)pathViewModel.Parent).Item.VectorGraphicElement.PenNumber ?? ((BaseMarkableVectorGraphic)((JobElementHolderViewModel)((LayerViewModel)pathViewModel.Parent).Parent).Item.VectorGraphicElement.JobElement).PenNumber;
                    break;
                case MetafileCommandViewModel metafileCommandViewModel:
                    var setPenMetafileCommand = metafileCommandViewModel.Item.VectorGraphicElement as SetPenMetafileCommand;
                    if (setPenMetafileCommand != null)
                        penNumber = setPenMetafileCommand.PenNumber;
                    break;
            }

            return penNumber;
        }

        /// <summary>
        /// Writes the new pen number directly onto the item's element. Layers and paths receive a
        /// concrete value even if they previously inherited through null. The metafile case uses a
        /// hard cast, so a non-SetPen command throws. Item types not listed are left unchanged.
        /// </summary>
        private void SetPenNumberToJobItem(BaseJobItemViewModel jobItemViewModel, int newPenNumber)
        {
            switch (jobItemViewModel)
            {
                case JobElementHolderViewModel jobElementHolderViewModel:
                    ((BaseMarkableJobElement)jobElementHolderViewModel.Item.VectorGraphicElement.JobElement).PenNumber = newPenNumber;
                    break;
                case LayerViewModel layerViewModel:
                    layerViewModel.Item.VectorGraphicElement.PenNumber = newPenNumber;
                    break;
                case PathViewModel pathViewModel:
                    pathViewModel.Item.VectorGraphicElement.PenNumber = newPenNumber;
                    break;
                case MetafileCommandViewModel metafileCommandViewModel:
                    var setPenMetafileCommand = (SetPenMetafileCommand)metafileCommandViewModel.Item.VectorGraphicElement;
                    setPenMetafileCommand.PenNumber = newPenNumber;
                    break;
            }
        }

        /// <summary>
        /// Re-shows dialogs after a model change. The settings UI is disposed through
        /// _uiDisposeDelegate and opened again with ShowUI(false).
        /// </summary>
        private void UpdateShownUI()
        {
            if (_isShowingUI)
            {
                _uiDisposeDelegate?.Invoke();
                this.ShowUI(false);
            }

            // Item1 of 0 means the mass-update dialog is not showing. A value of 1 reopens it on
            // the sub dialog service, and any other non-zero value reopens it on the main
            // DialogService.
            if (_isShowingMassUpdatePensUI.Item1 != 0)
                this.ShowMassUpdatePensUI(_isShowingMassUpdatePensUI.Item1 == 1 ? this._subDialogService : this.DialogService, false);
        }

        /// <summary>
        /// Event entry point that receives the confirmation type as an int and casts it to
        /// ConfirmationType before delegating.
        /// </summary>
        private void OnImageProcessingElementUIRequested(
            BaseImageProcessingAutomation imageProcessingAutomation,
            object imgProcView,
            BaseImageProcessingElement imgProcEl,
            int intConfirmationType,
            Action<BaseImageProcessingElement> subDialogCallback)
        {
            var confirmationType = (ConfirmationType)intConfirmationType;
            this.DoShowImageProcessingElementUI(imgProcView, imgProcEl, confirmationType, subDialogCallback);
        }

        /// <summary>
        /// Marks the element's settings dialog as open, builds its settings control and publishes
        /// JobElementUICreating with the custom view. It also makes the control the caller of the
        /// sub dialog service before showing the dialog.
        /// </summary>
        private void DoShowImageProcessingElementUI(object imgProcView, BaseImageProcessingElement imgProcEl, ConfirmationType confirmationType, Action<BaseImageProcessingElement> onCloseCallback = null)
        {
            imgProcEl.ImageProcessingAutomationView = imgProcView;
            imgProcEl.IsSettingsDialogOpen = true;

            var settingsControl = imgProcEl.ShowUI("Setting");

            this._eventAggregator.GetEvent<JobElementUICreating>().Publish((this, (BaseBindableView)(object)settingsControl.CustomSettingsView));

            this._subDialogService.Caller = settingsControl;

            List<ConfirmationAction> actions;
            // OneWay offers only OK. Any other type adds Cancel and Apply. Both OK and Apply call
            // ShowUICallback, but Apply keeps the dialog open.
            if (confirmationType == ConfirmationType.OneWay)
            {
                actions = new List<ConfirmationAction>
                {
                    new ConfirmationAction
                    {
                        Title = GUIResources.Dashok,
                        IsInteractionEnd = true,
                        IsDefaultHandler = true,
                        Callback = (dialogResult) =>
                        {
                            imgProcEl.ShowUICallback(settingsControl);
                        }
                    }
                };
            }
            else
            {
                actions = new List<ConfirmationAction>
                {
                    new ConfirmationAction
                    {
                        Title = GUIResources.Dashok,
                        IsInteractionEnd = true,
                        IsDefaultHandler = true,
                        Callback = (dialogResult) =>
                        {
                            imgProcEl.ShowUICallback(settingsControl);
                        }
                    },
                    new ConfirmationAction
                    {
                        Title = GUIResources.Dashcancel,
                        IsInteractionEnd = true,
                        IsCancelHandler = true,
                        Callback = (dialogResult) =>
                        {
                            // Cancel routes to ShowUICancelCallback, so the element handles the
                            // cancel itself.
                            imgProcEl.ShowUICancelCallback(settingsControl);
                        }
                    },
                    new ConfirmationAction
                    {
                        Title = GUIResources.Dashapply,
                        IsInteractionEnd = false,
                        IsCancelHandler = false,
                        Callback = (dialogResult) =>
                        {
                            imgProcEl.ShowUICallback(settingsControl);
                        }
                    }
                };
            }

            // The ID is the existing _lastUIRequestID; this method does not generate a new one.
            var parameters = new DialogParameters
            {
                { "InternalTitle", GUIResources.New + " - " + imgProcEl.PluginMetadata.ShortLabel.ToLower() },
                { "Content", settingsControl },
                { "ConfirmationType", ConfirmationType.MassModifyPens },
                { "Actions", actions },
                { "ID", this._lastUIRequestID },
            };

            // _isShowingUI is set before Show so that UpdateShownUI sees the dialog as open while
            // it is up.
            var currentDialogService = this._subDialogService;
            this._isShowingUI = true;
            // Close sequence: dispose the custom view if it is IDisposable, clear the showing
            // flag, publish JobElementUIClosing, invoke the caller's callback, then let the
            // element dispose its UI last.
            currentDialogService.Show("ShowUIRequest", parameters, (x) =>
            {
                if (settingsControl.CustomSettingsView is IDisposable disposableView)
                    disposableView.Dispose();
                this._isShowingUI = false;

                _eventAggregator.GetEvent<JobElementUIClosing>().Publish((this, (BaseBindableView)(object)settingsControl.CustomSettingsView));

                onCloseCallback?.Invoke(imgProcEl);

                imgProcEl.DisposeUI(settingsControl);
            });
        }

        #region UndoRedo private methods

        /// <summary>
        /// Item2 of the active job definition tuple, read again on every access, so it follows
        /// whichever job definition is currently active.
        /// </summary>
        private IUndoRedoManager<JobDefinition> UndoRedoManager => _jobDefinitionService.ActiveJobDefinitionTuple.Item2;

        /// <summary>
        /// Builds a memento resolved from the container for a root element. ParentJobItem is null
        /// and both callbacks reuse the captured index. Description reads like "add" or "delete"
        /// followed by the plugin short label.
        /// </summary>
        private JobItemAddDeleteMemento<SelectedJobElementHolder, SelectedJobElementHolder, object> CreateAddRootJobElementMemento(JobElementHolderViewModel jobElementHolderViewModel, int index, bool isAdding)
        {
            var memento = _container.Resolve<JobItemAddDeleteMemento<SelectedJobElementHolder, SelectedJobElementHolder, object>>();
            memento.JobItemHolderMap = _jobItemHolderService.JobItemHolderMap;
            memento.IsAdding = isAdding;
            memento.JobItem = new SelectedJobElementHolder
            {
                JobElementHolder = jobElementHolderViewModel.JobElementHolder,
                VectorGraphicElement = jobElementHolderViewModel.JobElementHolder
            };
            memento.ParentJobItem = null;
            memento.DeleteCallback = () =>
            {
                // Deleting and re-adding at the same captured index restores the element to its
                // original position, after which the open dialogs are refreshed.
                DoDeleteRootJobElement(index);
                this.UpdateShownUI();
            };
            memento.AddCallback = _ =>
            {
                var jobElementHolderVM = DoAddRootJobElement(jobElementHolderViewModel.JobElementHolder, index);
                this.UpdateShownUI();
                return jobElementHolderVM;
            };

            memento.Description = (isAdding ? "add" : "delete") +
                                  " " + memento.JobItem.JobElementHolder.JobElement.PluginMetadata.ShortLabel;

            return memento;
        }

        /// <summary>
        /// Builds the same kind of memento for a child element, recording the holder's parent as
        /// ParentJobItem. Undo and redo therefore reinsert the child under that parent at the
        /// captured index.
        /// </summary>
        private JobItemAddDeleteMemento<SelectedJobElementHolder, SelectedJobElementHolder, object> CreateAddChildJobElementMemento(JobElementHolderViewModel jobElementHolderViewModel, int index, bool isAdding)
        {
            var memento = _container.Resolve<JobItemAddDeleteMemento<SelectedJobElementHolder, SelectedJobElementHolder, object>>();
            memento.JobItemHolderMap = _jobItemHolderService.JobItemHolderMap;
            memento.IsAdding = isAdding;
            memento.JobItem = new SelectedJobElementHolder
            {
                JobElementHolder = jobElementHolderViewModel.JobElementHolder,
                VectorGraphicElement = jobElementHolderViewModel.JobElementHolder
            };
            memento.ParentJobItem = new SelectedJobElementHolder
            {
                JobElementHolder = jobElementHolderViewModel.JobElementHolder.Parent,
                VectorGraphicElement = jobElementHolderViewModel.JobElementHolder.Parent
            };
            memento.DeleteCallback = () =>
            {
                // The parent view model is looked up in JobItemHolderMap each time the callback
                // runs, not captured when the memento is built, so the current entry for that
                // parent is used. If no key matches, FirstOrDefault yields a null Value.
                var parentItem = _jobItemHolderService.JobItemHolderMap.FirstOrDefault(x => x.Key == memento.ParentJobItem).Value;
                DoDeleteChildJobElement((JobElementHolderViewModel)parentItem, index);
                this.UpdateShownUI();
            };
            memento.AddCallback = _ =>
            {
                var parentItem = _jobItemHolderService.JobItemHolderMap.FirstOrDefault(x => x.Key == memento.ParentJobItem).Value;
                // Re-adding passes the stored element holder as the vector graphic element, so the
                // same instance is reinserted under the parent.
                var jobElementHolderVM = DoAddChildJobElement((JobElementHolderViewModel)parentItem, memento.JobItem.VectorGraphicElement, index);
                this.UpdateShownUI();
                return jobElementHolderVM;
            };

            memento.Description = (isAdding ? "add" : "delete") +
                                  " " + memento.JobItem.JobElementHolder.JobElement.PluginMetadata.ShortLabel;

            return memento;
        }

        #endregion

        #endregion
    }
}
