using System.Linq;
using Prism.Events;
using Prism.Services.Dialogs;
using OBNELIN.Marker.GUI.Common.Services;
using OBNELIN.Marker.GUI.Events;

namespace OBNELIN.Marker.GUI.Common.Interactivity.PopupWindows
{
    /// <summary>
    /// All confirm-actions are disabled while a job is running and when the user has no permissions
    /// </summary>
    public class BlockableDialogAwareViewModel : BaseDialogAwareViewModel
    {
        /// <summary>
        /// The event aggregator
        /// </summary>
        private readonly IEventAggregator _eventAggregator;
        /// <summary>
        /// JobDefinitionService
        /// </summary>
        private readonly JobDefinitionService _jobDefinitionService;
        /// <summary>
        /// subscribe token received from event aggregator
        /// </summary>
        private readonly SubscriptionToken _subscriptionToken;

        /// <summary>
        /// Initializes a new instance of the <see cref="T:OBNELIN.Marker.GUI.Common.Interactivity.PopupWindows.BlockableDialogAwareViewModel" /> class.
        /// </summary>
        public BlockableDialogAwareViewModel(IEventAggregator eventAggregator, JobDefinitionService jobDefinitionService)
        {
            _eventAggregator = eventAggregator;
            _jobDefinitionService = jobDefinitionService;

            _subscriptionToken = eventAggregator.GetEvent<UserPermissionsChangedEvent>()
                                                      .Subscribe(OnUserPermissionsChanged);
        }

        /// <summary>
        /// This method gets called when dialog is closed
        /// </summary>
        public override void DoOnDialogClosed()
        {
            // Releases the subscription made in the constructor; after closing, permission changes
            // no longer update this dialog.
            _eventAggregator.GetEvent<UserPermissionsChangedEvent>().Unsubscribe(_subscriptionToken);
        }

        public override void DoOnDialogOpened(IDialogParameters parameters)
        {
            // Refreshes on open because jobs or permissions may have changed since construction.
            UpdateUserPermissions();
        }
        /// <summary>
        /// Called by event aggregator when user permissions have changed
        /// </summary>
        private void OnUserPermissionsChanged()
        {
            UpdateUserPermissions();
        }

        private void UpdateUserPermissions()
        {
            // A running job blocks the dialog only when it uses the same JobDefinition as the
            // active one; the comparison uses ==, so it is by reference unless JobDefinition
            // overloads it. No match, or no running jobs, leaves the buttons unblocked.
            var disabledDueRunningJob = _jobDefinitionService.RunningJobs
                                                             .FirstOrDefault(x =>
                                                                 x.JobDefinition ==
                                                                 _jobDefinitionService
                                                                     .ActiveJobDefinition)?.JobDefinition != null;

            var hasPermission = RetrievePermission();

            var buttonsEnabled = !disabledDueRunningJob && hasPermission;

            // Cancel handlers stay enabled so the user can still close the dialog while confirm
            // actions are blocked.
            foreach (var confirmationAction in Actions)
                if (!confirmationAction.IsCancelHandler)
                    confirmationAction.IsEnabled = buttonsEnabled;

            IsDisabled = !buttonsEnabled;

            ApplyPermission();
        }

        /// <summary>
        /// Override to supply the user's permission; the base grants it, so only a running job
        /// blocks.
        /// </summary>
        protected virtual bool RetrievePermission()
        {
            return true;
        }

        /// <summary>
        /// Runs after IsDisabled and the confirm actions are updated, so overrides see the new
        /// state.
        /// </summary>
        protected virtual void ApplyPermission()
        {
        }
    }
}
