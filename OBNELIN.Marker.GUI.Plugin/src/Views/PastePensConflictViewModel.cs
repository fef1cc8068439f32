/*
 * Walks through pasted pens whose numbers match pens already in a target pen set, one item at a
 * time. DoOnDialogOpened loads the items and the target view model and resets the cursor. Each
 * command replaces, merges, copies as a new pen or skips the current item, then calls
 * MoveToTheNextPen. When IsSameAction is set, the command calls itself again, so the same choice
 * is applied to every remaining item. The dialog closes with SelectedActionIndex 1 once the list
 * is used up or on cancel.
 */
using Prism.Commands;
using Prism.Events;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.GUI.Common.Interactivity.PopupWindows;
using OBNELIN.Marker.GUI.Common.Services;
using OBNELIN.Marker.GUI.Events;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Prism.Services.Dialogs;

namespace OBNELIN.Marker.GUI.Plugin.Views
{
    public class PastePensConflictViewModel : BlockableDialogAwareViewModel
    {
        private readonly IEventAggregator _eventAggregator;
        /// <summary>
        /// Counts the items still waiting after the current one; it reaches -1 once the last item
        /// has been handled.
        /// </summary>
        private int _conflictCount;
        private PenSet _targetPenSet;
        private int _activePenNumber;
        private int _activeIndex;
        private bool _isSameAction;
        private bool _canMerge;

        #region Properties
        public bool IsSameAction
        {
            get => _isSameAction;
            set => SetProperty(ref _isSameAction, value);
        }

        public int ConflictCount
        {
            get => _conflictCount;
            set => SetProperty(ref _conflictCount, value);
        }

        public int ActivePenNumber
        {
            get => _activePenNumber;
            set => SetProperty(ref _activePenNumber, value);
        }

        public PenSet TargetPenSet
        {
            get => _targetPenSet;
            set => SetProperty(ref _targetPenSet, value);
        }

        public IList<PenClipboardItem> ConflictPenClipboardItems { get; }
        public PenSetViewModel TargetPenSetViewModel { get; private set; }

        public bool CanMerge
        {
            get => _canMerge;
            set => SetProperty(ref _canMerge, value);
        }

        #endregion
        #region ICommands
        public ICommand ReplacePenCommand { get; }
        public ICommand MergePenCommand { get; }
        public ICommand CopyAsNewPenCommand { get; }
        public ICommand SkipCommand { get; }
        public ICommand CancelCommand { get; }
        #endregion
        public PastePensConflictViewModel(IEventAggregator eventAggregator, JobDefinitionService jobDefinitionService) : base(eventAggregator, jobDefinitionService)
        {
            _eventAggregator = eventAggregator;
            ConflictPenClipboardItems = new List<PenClipboardItem>();

            ReplacePenCommand = new DelegateCommand(ReplacePen);
            // ObservesCanExecute re-queries the merge command whenever CanMerge raises a change,
            // so its availability follows the active pen number.
            MergePenCommand = new DelegateCommand(MergePen).ObservesCanExecute(() => CanMerge);
            CopyAsNewPenCommand = new DelegateCommand(CopyAsNewPen);
            SkipCommand = new DelegateCommand(OnSkip);
            CancelCommand = new DelegateCommand(OnCancel);
        }

        private void ReplacePen()
        {
            var penClipboardItem = ConflictPenClipboardItems[_activeIndex];

            // When the clipboard pen came from the target set itself, nothing is replaced and the
            // dialog only moves past the item. First throws InvalidOperationException if the
            // target holds no pen with that number.
            if (penClipboardItem.SourcePenSet != TargetPenSetViewModel.PenSet)
            {
                var penToReplace = TargetPenSetViewModel.MarkerPenViewModels.First(x => x.PenNumber == penClipboardItem.PenNumber);
                penToReplace.ReplaceWith(
                    penClipboardItem.Pen);

                _eventAggregator.GetEvent<PenAddedEvent>().Publish(TargetPenSetViewModel);
            }

            if(!MoveToTheNextPen())
                return;

            // The recursion applies the same choice to the next item and ends when
            // MoveToTheNextPen closes the dialog.
            if (IsSameAction)
                ReplacePen();
        }

        private void MergePen()
        {
            var penClipboardItem = ConflictPenClipboardItems[_activeIndex];

            if (penClipboardItem.SourcePenSet != TargetPenSetViewModel.PenSet)
            {
                var penToMerge = TargetPenSetViewModel.MarkerPenViewModels.First(x => x.PenNumber == penClipboardItem.PenNumber);
                penToMerge.MergeFrom(
                    penClipboardItem.Pen);

                _eventAggregator.GetEvent<PenAddedEvent>().Publish(TargetPenSetViewModel);
            }

            if (!MoveToTheNextPen())
                return;

            // The chain also stops at a pen numbered 0, because CanMerge is false there, and the
            // dialog stays open on that item.
            if (IsSameAction && CanMerge)
                MergePen();
        }

        private void CopyAsNewPen()
        {
            var penClipboardItem = ConflictPenClipboardItems[_activeIndex];

            // The new pen takes one more than the highest existing number, or 2 for an empty set;
            // with keys 1 and 3 it gets 4.
            int nextPenNumber = TargetPenSet.HasPen
                ? TargetPenSet.PenMap.Keys.Max() + 1
                : 2;
                
            var markerPen = TargetPenSet.AddPen(
                nextPenNumber,
                penClipboardItem.Pen);

            TargetPenSetViewModel.GenerateMarkerPenViewModel(markerPen, nextPenNumber);
            _eventAggregator.GetEvent<PenAddedEvent>().Publish(TargetPenSetViewModel);

            if (!MoveToTheNextPen())
                return;

            if (IsSameAction)
                CopyAsNewPen();
        }

        private void OnSkip()
        {

            if (!MoveToTheNextPen())
                return;

            // Skipping with IsSameAction set closes at once with SelectedActionIndex 0 and leaves
            // the remaining items untouched. Reaching the end closes with 1 instead.
            if (IsSameAction)
            {
                SelectedActionIndex = 0;
                Close();
            }
        }

        private void OnCancel()
        {
            SelectedActionIndex = 1;
            Close();
        }

        private bool MoveToTheNextPen()
        {
            ConflictCount -= 1;
            // With three items, ConflictCount starts at 2. The first and second calls move to
            // indices 1 and 2; the third drops it to -1 and closes the dialog.
            if (ConflictCount == -1)
            {
                SelectedActionIndex = 1;
                Close();
                return false;
            }

            _activeIndex++;
            ActivePenNumber = ConflictPenClipboardItems[_activeIndex].PenNumber;
            // Pen number 0 cannot be merged; this flag gates both the merge command and the
            // repeated merge.
            CanMerge = ActivePenNumber != 0;

            return true;
        }

        public override void DoOnDialogOpened(IDialogParameters parameters)
        {
            if (parameters.TryGetValue("ConflictPenClipboardItems", out IList<PenClipboardItem> penClipboardItems))
            {
                ConflictPenClipboardItems.Clear();

                foreach (var item in penClipboardItems)
                    ConflictPenClipboardItems.Add(item);
            }
            if (parameters.TryGetValue("TargetPenSetViewModel", out PenSetViewModel penSetViewModel))
                TargetPenSetViewModel = penSetViewModel;

            // Each opening resets the cursor and the repeat flag. The reads below need a target
            // view model and at least one item, since index 0 is read directly.
            _activeIndex = 0;
            IsSameAction = false;
            ConflictCount = ConflictPenClipboardItems.Count - 1;
            TargetPenSet = TargetPenSetViewModel.PenSet;
            ActivePenNumber = ConflictPenClipboardItems[_activeIndex].PenNumber;
            CanMerge = ActivePenNumber != 0;
        }
    }
}
