using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace OBNELIN.Marker.GUI.Common.Interactivity
{
    /// <summary>
    /// One button of a dialog. The dialog's view model runs it: the callback gets the dialog
    /// result, and an interaction end closes the dialog.
    /// </summary>
    public class ConfirmationAction : BindableBase
    {
        private string _title;
        private bool _isEnabled = true;
        private bool _isActive;

        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        public bool IsEnabled
        {
            get => _isEnabled;
            set => SetProperty(ref _isEnabled, value);
        }

        /// <summary>True for the action the user chose last.</summary>
        public bool IsActive
        {
            get => _isActive;
            set => SetProperty(ref _isActive, value);
        }

        /// <summary>Closes the dialog after the action has run.</summary>
        public bool IsInteractionEnd { get; set; }

        /// <summary>The action taken on Enter.</summary>
        public bool IsDefaultHandler { get; set; }

        /// <summary>The action taken on Escape or the close button; it stays enabled while others are blocked.</summary>
        public bool IsCancelHandler { get; set; }

        /// <summary>The button must be held before it triggers.</summary>
        public bool LongPress { get; set; }

        public Action<IDialogResult> Callback { get; set; }
    }

    /// <summary>
    /// A button as the dialog result hands it back: the action it stands for.
    /// </summary>
    public class ConfirmationActionButton
    {
        public ConfirmationActionButton(ConfirmationAction command)
        {
            Command = command;
        }

        public ConfirmationAction Command { get; }
    }
}
