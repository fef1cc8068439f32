/*
 * Bindable state of the dialog automation's settings view: text, flag and modality properties that
 * notify bindings through SetProperty and do no checks of their own.
 */
using OBNELIN.Shared.GUI;

namespace OBNELIN.MarkerPlugin.JobElements
{
    /// <summary>
    /// Settings of the dialog the automation shows: texts, the variable it sets and its modality.
    /// </summary>
    public partial class DialogAutomationSettingView : BaseBindableView
    {
        private string _title;
        private string _message;
        private string _okLabel;
        private string _cancelLabel;
        private bool _hasVariable;
        private string _variableName;
        private bool _isModal;

        public DialogAutomationSettingView()
        {
            // The fields keep their defaults, null texts and false flags, until the caller sets
            // them.
            InitializeComponent();
        }

        public string Title { get => _title; set => SetProperty(ref _title, value); }
        public string Message { get => _message; set => SetProperty(ref _message, value); }
        public string OkLabel { get => _okLabel; set => SetProperty(ref _okLabel, value); }
        public string CancelLabel { get => _cancelLabel; set => SetProperty(ref _cancelLabel, value); }
        /// <summary>
        /// HasVariable and VariableName are kept apart, so a name can stay stored while the flag is
        /// off; nothing here ties one to the other.
        /// </summary>
        public bool HasVariable { get => _hasVariable; set => SetProperty(ref _hasVariable, value); }
        public string VariableName { get => _variableName; set => SetProperty(ref _variableName, value); }
        public bool IsModal { get => _isModal; set => SetProperty(ref _isModal, value); }
    }
}
