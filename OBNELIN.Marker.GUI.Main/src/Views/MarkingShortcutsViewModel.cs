/*
 * Exposes one parameterless command per marking shortcut, and each forwards to a command or
 * property on the wrapped MarkingViewModel. The arm and pointer shortcuts pass the negation of the
 * current state, so each keypress flips it. If a target command is null, its shortcut does
 * nothing, and closing the dialog runs AbortAllCommand.
 */
using System.Windows.Input;
using Prism.Commands;
using OBNELIN.Marker.GUI.Common.Interactivity;

namespace OBNELIN.Marker.GUI.Main.Views
{
    public class MarkingShortcutsViewModel : BaseDialogAwareViewModel
    {
        #region Public properties

        public ICommand ArmCommand { get; }
        public ICommand EnablePointerCommand { get; }
        public ICommand MarkAllCommand { get; }
        public ICommand PreviewCommand { get; }
        public ICommand RepeatCommand { get; }
        public ICommand ToggleSelectedCommand { get; }

        public MarkingViewModel MarkingViewModel { get; set; }

        #endregion Public properties

        #region Constructor

        public MarkingShortcutsViewModel(MarkingViewModel mvm)
        {
            MarkingViewModel = mvm;
            // Reset here because the view sets this to true when it loads and back to false when
            // its window closes.
            MarkingViewModel.IsShownAsDialog = false;

            ArmCommand = new DelegateCommand(Arm);
            EnablePointerCommand = new DelegateCommand(EnablePointer);
            MarkAllCommand = new DelegateCommand(MarkAll);
            PreviewCommand = new DelegateCommand(Preview);
            RepeatCommand = new DelegateCommand(Repeat);
            ToggleSelectedCommand = new DelegateCommand(ToggleSelected);
        }

        #endregion Constructor

        #region Private methods

        private void Arm()
        {
            MarkingViewModel.ArmLaserCommand?.Execute(!MarkingViewModel.LaserArmed);
        }

        private void EnablePointer()
        {
            MarkingViewModel.EnablePointerCommand?.Execute(!MarkingViewModel.PointerEnabled);
        }

        private void MarkAll()
        {
            // MarkAll and Repeat share MarkCommand and differ only in the flag: false here, true
            // for Repeat.
            MarkingViewModel.MarkCommand?.Execute(false);
        }

        private void Preview()
        {
            // Preview runs only when marking is possible or the pointer is on; otherwise the
            // shortcut is ignored.
            if (MarkingViewModel.CanMark || MarkingViewModel.PointerEnabled == true)
            {
                MarkingViewModel.PreviewCommand?.ExecuteAsync();
            }
        }

        private void Repeat()
        {
            MarkingViewModel.MarkCommand?.Execute(true);
        }

        private void ToggleSelected()
        {
            if (MarkingViewModel.CanMark)
                MarkingViewModel.ShouldMarkSelectedJobElements = !MarkingViewModel.ShouldMarkSelectedJobElements;
        }

        public override void DoOnDialogClosed()
        {
            MarkingViewModel.AbortAllCommand.Execute(null);
        }

        #endregion Private methods
    }
}
