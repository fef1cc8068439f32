/*
 * Settings dialog view model that decides whether the current user may edit the job element shown
 * and then locks parts of the settings view. Permission comes from the element's concrete type for
 * shared settings, and from the image-processing automation type for image-processing views. Any
 * other content is allowed.
 */
using Prism.Events;
using Prism.Services.Dialogs;
using OBNELIN.Marker.GUI.Common.Interactivity.PopupWindows;
using OBNELIN.Marker.GUI.Common.Permission;
using OBNELIN.Marker.GUI.Common.Services;
using OBNELIN.Marker.JobElement.GUI;
using OBNELIN.Marker.JobElement.ImageProcessing;
using OBNELIN.Marker.Plugin.GUI;

namespace OBNELIN.Marker.GUI.Renderer2D.Views;

public class JobElementSettingsViewModel : BlockableDialogAwareViewModel
{
    private readonly ObrotorPermissionManager _permissionManager;
    public bool IsAutomation { get; set; }

    public JobElementSettingsViewModel(IEventAggregator eventAggregator,
        JobDefinitionService jobDefinitionService, ObrotorPermissionManager permissionManager) : base(eventAggregator,
        jobDefinitionService)
    {
        _permissionManager = permissionManager;
    }

    public override void DoOnDialogOpened(IDialogParameters parameters)
    {
        // The optional IsAutomation parameter is read before the base handling runs, so the flag
        // is already set by then. When the parameter is absent, the previous value stays.
        if (parameters.TryGetValue("IsAutomation", out bool isAutomation))
            IsAutomation = isAutomation;

        base.DoOnDialogOpened(parameters);
    }

    protected override bool RetrievePermission()
    {
        if (Content is PluginSettingsView
            {
                SharedSettingsView: SharedJobElementSettingsView sharedJobElementSettingsView
            })
        {
            // The permission is chosen by the runtime type of the edited element, not by the type
            // of the view.
            var appliesPermission =
                ObrotorPermissionManager.JobElementTypeToPermission(
                    sharedJobElementSettingsView.JobElementHolder.JobElement.GetType());
            return _permissionManager.IsCurrentUserAllowed(appliesPermission);
        }

        if (Content is PluginSettingsView { CustomSettingsView: IImageProcessingView })
        {
            var appliesPermission =
                ObrotorPermissionManager.JobElementTypeToPermission(typeof(BaseImageProcessingAutomation));
            return _permissionManager.IsCurrentUserAllowed(appliesPermission);
        }

        // Content that is not one of the two recognised settings views needs no permission.
        return true;
    }

    protected override void ApplyPermission()
    {
        if (Content is PluginSettingsView pluginSettingsView)
        {
            pluginSettingsView.HasUserEditPermission = !IsDisabled;
            // Custom settings stay editable for non-automation dialogs even when disabled. For
            // example, with IsAutomation false and IsDisabled true, this is true while the other
            // flags are false.
            pluginSettingsView.CustomSettingViewHasUserEditJobsPermission = !IsAutomation || !IsDisabled;
            pluginSettingsView.HasUserEditSharedPluginSettingsPermission = !IsDisabled;

            if (pluginSettingsView.CustomSettingsView is JobElementSettingsHolderView customSettingsView)
            {
                customSettingsView.HasUserEditJobsPermission = !IsDisabled;
                customSettingsView.HasUserEditPermission = !IsDisabled;
            }
        }
    }
}
