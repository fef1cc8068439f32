/*
 * Holds the settings of a dialog automation whose execution yields a bool: title, message, button
 * labels, a modal flag and an optional variable name. Every setter passes through UpdateField. The
 * constructor seeds the texts from GUIResources and leaves HasVariable and IsModal false.
 */
using OBNELIN.Marker.Assets;

namespace OBNELIN.Marker.JobElement
{
    public abstract class BaseDialogAutomation : BaseAutomationJobElement<bool>
    {
        private string _message;
        private string _title;
        private string _okLabel;
        private string _cancelLabel;
        private bool _hasVariable;
        /// <summary>
        /// Set to an empty string by the constructor, so a fresh instance never holds null here
        /// until a caller assigns one.
        /// </summary>
        private string _variableName;
        private bool _isModal;

        public string Message
        {
            get => _message;
            set => this.UpdateField(ref _message, value);
        }

        public string Title
        {
            get => _title;
            set => this.UpdateField(ref _title, value);
        }

        public string OkLabel
        {
            get => _okLabel;
            set => this.UpdateField(ref _okLabel, value);
        }

        public string CancelLabel
        {
            get => _cancelLabel;
            set => this.UpdateField(ref _cancelLabel, value);
        }

        public bool HasVariable
        {
            get => _hasVariable;
            set => this.UpdateField(ref _hasVariable, value);
        }

        public string VariableName
        {
            get => _variableName;
            set => this.UpdateField(ref _variableName, value);
        }

        public bool IsModal
        {
            get => _isModal;
            set => this.UpdateField(ref _isModal, value);
        }

        protected BaseDialogAutomation()
        {
            Title = GUIResources.Defaulttitle;
            Message = GUIResources.Defaultmessage;
            OkLabel = GUIResources.Defaultoklabel;
            CancelLabel = GUIResources.Defaultcancellabel;
            VariableName = string.Empty;
        }
    }
}
