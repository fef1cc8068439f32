/*
 * Deletes selected job items, each given with its parent and index, as one undoable step. Items
 * are sorted into job element holders and vector graphic elements, passed to the matching delete
 * helpers, and the mementos those helpers add are recorded as one compound memento. Unless
 * confirmation is skipped, nothing happens until the user accepts a dialog. Rendering is suspended
 * and selection suppressed during deletion, then the root is selected and the workspace refreshed.
 */
using GongSolutions.Wpf.DragDrop;
using Prism.Mvvm;
using OBNELIN.Marker.GUI.Common.Events;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.Marker.GUI.Common.Properties;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.UndoRedo;
using OBNELIN.Shared;
using System.Collections.Generic;

namespace OBNELIN.Marker.GUI.Renderer2D.Views
{
    public partial class JobDefinitionViewModel : BindableBase, IDragSource, IDropTarget
    {
        public void DoObjectsDelete(IList<(BaseJobItemViewModel item, BaseJobItemViewModel parentItem, int index)> orderedJobItemTuples, bool noConfirmation = false)
        {
            var jobElementHolderViewModels = new List<(BaseJobItemViewModel, BaseJobItemViewModel, int)>();
            var vectorGraphicElementHolderViewModels = new List<(BaseJobItemViewModel, BaseJobItemViewModel, int)>();

            // Items matching neither type go into no list, so they are not deleted, yet they still
            // count in the dialog text and undo label.
            foreach (var i in orderedJobItemTuples)
            {
                if (i.Item1 is JobElementHolderViewModel)
                    jobElementHolderViewModels.Add(i);
                else if (i.Item1.GetType().InheritsFrom(typeof(BaseVectorGraphicElementViewModel<>)).Item1)
                    vectorGraphicElementHolderViewModels.Add(i);
            }
            // With confirmation skipped the deletion runs at once, and the undo label reads "cut".
            if (noConfirmation)
            {
                DoObjectsDelete();
                return;
            }
            var count = orderedJobItemTuples.Count;
            // For one item the plural argument is empty; for three items the count 3 goes with the
            // plural extension.
            string s = count == 1 ? string.Empty : GUIResources.PluralExtensionSE;
            string question = string.Format(GUIResources.Deleteholder0jobElementholder1, count, s);
            DialogService.ShowSimpleDialog("GeneralDialog", GUIResources.Confirmation, question,
            (x) =>
            {
                // Deletion proceeds only when the dialog reports action index 0; a missing index
                // or any other choice cancels.
                if (!x.Parameters.TryGetValue("SelectedActionIndex", out int selectedActionIndex) || (selectedActionIndex != 0))
                    return;

                DoObjectsDelete();
            }, ConfirmationType.OkCancel);

            // The local function captures both sorted lists and noConfirmation, so the immediate
            // and dialog paths share one body.
            void DoObjectsDelete()
            {
                _eventAggregator.GetEvent<SuspendRenderChangedEvent>().Publish(true);

                IList<IMemento<JobDefinition>> compoundMementos = new List<IMemento<JobDefinition>>();
                var suffix = $"{(noConfirmation ? "cut" : "delete")} {orderedJobItemTuples.Count} job item{(jobElementHolderViewModels.Count == 1 ? string.Empty : "s")}";
                // Selection stays suppressed while the helpers remove items and is reset before
                // the root is selected once.
                SuppressSelectItem = true;
                DoDeleteJobElement(jobElementHolderViewModels, compoundMementos);
                DoDeleteVectorGraphicElement(vectorGraphicElementHolderViewModels, compoundMementos);
                SuppressSelectItem = false;
                DoSelectRoot(false);
                OnJobSelectedItemsChanged(false, false, true);
                // The callbacks let the memento service suppress selection and later restore it
                // with a selection refresh.
                _mementoService.AddCompoundMemento(UndoRedoManager, compoundMementos, suffix,
                    () => SuppressSelectItem = true,
                    () =>
                    {
                        SuppressSelectItem = false;
                        OnJobSelectedItemsChanged(false, false, true);
                    });
                // Rendering resumes only after the compound memento is recorded; the workspace
                // refresh and UI update follow.
                _eventAggregator.GetEvent<SuspendRenderChangedEvent>().Publish(false);
                _eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish((false, false));
                UpdateShownUI();
            }
        }
    }
}
