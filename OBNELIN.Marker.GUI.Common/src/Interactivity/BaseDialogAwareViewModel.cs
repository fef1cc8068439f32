using System.Collections.ObjectModel;
using Prism.Commands;
using OBNELIN.Shared;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using OBNELIN.Marker.GUI.Common.Properties;

namespace OBNELIN.Marker.GUI.Common.Interactivity
{
    /// <summary>
    /// View model of every dialog the <see cref="ObrotorDialogService"/> shows. It takes the
    /// title, content, confirmation type and actions from the dialog parameters, runs the chosen
    /// action and hands the result, with the chosen action's index, back to the caller.
    /// </summary>
    public class BaseDialogAwareViewModel : BindableBase, IDialogAware
    {
        private string _internalTitle;
        private object _content;
        private ConfirmationType _confirmationType = ConfirmationType.YesNo;
        private int _selectedActionIndex = -1;
        private bool _isDisabled;
        private bool _isCloseEnabled = true;
        private Action<IDialogResult> _closeHandler;
        private Guid? _requestID;

        public BaseDialogAwareViewModel()
        {
            ActionCommand = new DelegateCommand<ConfirmationAction>(action => _ = ExecuteAction(action));
        }

        public event Action<IDialogResult> RequestClose;

        public string Title => InternalTitle;

        public string InternalTitle
        {
            get => _internalTitle;
            set
            {
                SetProperty(ref _internalTitle, value);
                RaisePropertyChanged(nameof(Title));
            }
        }

        /// <summary>The dialog's own view, or the message text of a simple dialog.</summary>
        public object Content
        {
            get => _content;
            set => SetProperty(ref _content, value);
        }

        public ConfirmationType ConfirmationType
        {
            get => _confirmationType;
            set => SetProperty(ref _confirmationType, value);
        }

        public ObservableCollection<ConfirmationAction> Actions { get; } = new ObservableCollection<ConfirmationAction>();

        /// <summary>Index in <see cref="Actions"/> of the action chosen last, -1 before any.</summary>
        public int SelectedActionIndex
        {
            get => _selectedActionIndex;
            set
            {
                if (SetProperty(ref _selectedActionIndex, value))
                    OnSelectedIndexChanged();
            }
        }

        public bool IsDisabled
        {
            get => _isDisabled;
            set => SetProperty(ref _isDisabled, value);
        }

        public bool IsCloseEnabled
        {
            get => _isCloseEnabled;
            set => SetProperty(ref _isCloseEnabled, value);
        }

        /// <summary>Runs the action given as parameter, as the dialog's buttons do.</summary>
        public DelegateCommand<ConfirmationAction> ActionCommand { get; }

        public virtual bool CanCloseDialog() => true;

        public void OnDialogOpened(IDialogParameters parameters)
        {
            if (parameters.TryGetValue("InternalTitle", out string title))
                InternalTitle = title;
            if (parameters.TryGetValue("Content", out object content))
                Content = content;
            if (parameters.TryGetValue("ConfirmationType", out ConfirmationType confirmationType))
                ConfirmationType = confirmationType;
            // The caller's request ID comes back with the result, so it can tell the close of its
            // latest request from older ones.
            _requestID = parameters.TryGetValue("ID", out Guid requestID) ? requestID : null;

            Actions.Clear();
            // Actions given by the caller replace the default buttons of the confirmation type.
            if (parameters.TryGetValue("Actions", out IEnumerable<ConfirmationAction> actions) && actions != null)
                Actions.AddRange(actions);
            else
                Actions.AddRange(CreateDefaultActions(ConfirmationType));
            _selectedActionIndex = -1;

            DoOnDialogOpened(parameters);
        }

        public void OnDialogClosed()
        {
            DoOnDialogClosed();
        }

        public virtual void DoOnDialogOpened(IDialogParameters parameters)
        {
        }

        public virtual void DoOnDialogClosed()
        {
        }

        /// <summary>
        /// Runs the action: the view model's own work first (<see cref="DoAction"/>), then the
        /// action's callback; an interaction end closes the dialog. A failed DoAction keeps the
        /// dialog open.
        /// </summary>
        public async Task ExecuteAction(ConfirmationAction action)
        {
            if (action == null || !action.IsEnabled)
                return;

            foreach (var confirmationAction in Actions)
                confirmationAction.IsActive = ReferenceEquals(confirmationAction, action);
            SelectedActionIndex = Actions.IndexOf(action);

            // Cancelling does not run the view model's work.
            if (!action.IsCancelHandler && !await DoAction())
                return;

            var dialogResult = CreateDialogResult();
            action.Callback?.Invoke(dialogResult);

            if (action.IsInteractionEnd)
                Close(dialogResult);
        }

        /// <summary>
        /// The result of the dialog as it stands: the chosen action, the actions and what the
        /// view model appends.
        /// </summary>
        public IDialogResult CreateDialogResult()
        {
            var parameters = new DialogParameters();
            AppendResultParameters(parameters);
            if (_requestID != null && !parameters.ContainsKey("ID"))
                parameters.Add("ID", _requestID.Value);
            var action = SelectedActionIndex >= 0 && SelectedActionIndex < Actions.Count ? Actions[SelectedActionIndex] : null;
            var buttonResult = action == null || action.IsCancelHandler ? ButtonResult.Cancel : ButtonResult.OK;
            return new DialogResult(buttonResult, parameters);
        }

        /// <summary>Connects <see cref="Close()"/> to the window that shows this view model.</summary>
        public void RegisterClose(IDialogWindow window)
        {
            UnregisterClose();
            _closeHandler = result =>
            {
                window.Result = result;
                window.Close();
            };
            RequestClose += _closeHandler;
        }

        public void UnregisterClose()
        {
            if (_closeHandler != null)
                RequestClose -= _closeHandler;
            _closeHandler = null;
        }

        /// <summary>The view model's work for the chosen action; false keeps the dialog open.</summary>
        protected virtual Task<bool> DoAction() => Task.FromResult(true);

        protected virtual void AppendResultParameters(IDialogParameters dialogParameters)
        {
            dialogParameters.Add("SelectedActionIndex", SelectedActionIndex);
            dialogParameters.Add("Actions", Actions.Select(x => new ConfirmationActionButton(x)).ToList());
        }

        protected virtual void OnSelectedIndexChanged()
        {
        }

        protected void Close() => Close(CreateDialogResult());

        protected void Close(IDialogResult dialogResult) => RequestClose?.Invoke(dialogResult);

        private static IEnumerable<ConfirmationAction> CreateDefaultActions(ConfirmationType confirmationType)
        {
            ConfirmationAction End(string title, bool isDefault = false, bool isCancel = false) =>
                new ConfirmationAction { Title = title, IsInteractionEnd = true, IsDefaultHandler = isDefault, IsCancelHandler = isCancel };

            var actions = new List<ConfirmationAction>();
            if (confirmationType.HasFlag(ConfirmationType.YesNoCancel))
                actions.AddRange(new[] { End(GUIResources.Dashyes, true), End(GUIResources.Dashno), End(GUIResources.Dashcancel, isCancel: true) });
            else if (confirmationType.HasFlag(ConfirmationType.YesNo))
                actions.AddRange(new[] { End(GUIResources.Dashyes, true), End(GUIResources.Dashno, isCancel: true) });
            else if (confirmationType.HasFlag(ConfirmationType.OkCancel))
                actions.AddRange(new[] { End(GUIResources.Dashok, true), End(GUIResources.Dashcancel, isCancel: true) });
            else if (confirmationType.HasFlag(ConfirmationType.Save))
                actions.AddRange(new[] { End(GUIResources.Save, true), End(GUIResources.Dashcancel, isCancel: true) });
            else if (confirmationType.HasFlag(ConfirmationType.CloseOnlyButton))
                actions.Add(End(GUIResources.Close, true, true));
            else if (confirmationType.HasFlag(ConfirmationType.Ok) || confirmationType.HasFlag(ConfirmationType.Warning))
                actions.Add(End(GUIResources.Dashok, true, true));

            if (confirmationType.HasFlag(ConfirmationType.Copy))
                actions.Add(new ConfirmationAction { Title = GUIResources.Copy });
            if (confirmationType.HasFlag(ConfirmationType.Apply))
                actions.Add(new ConfirmationAction { Title = GUIResources.Dashapply });
            return actions;
        }
    }
}
