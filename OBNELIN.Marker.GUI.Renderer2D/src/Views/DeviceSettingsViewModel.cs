/*
 * Device settings dialog that checks the current user's device-configuration permission. The
 * outcome is pushed into the hosted plugin settings view as its edit flags.
 */
using Prism.Events;
using OBNELIN.Marker.GUI.Common.Interactivity.PopupWindows;
using OBNELIN.Marker.GUI.Common.Permission;
using OBNELIN.Marker.GUI.Common.Services;
using OBNELIN.Marker.Plugin.GUI;

namespace OBNELIN.Marker.GUI.Renderer2D.Views
{
	public class DeviceSettingsViewModel : BlockableDialogAwareViewModel
	{
		private readonly ObrotorPermissionManager _permissionManager;

		public DeviceSettingsViewModel(IEventAggregator eventAggregator, JobDefinitionService jobDefinitionService, ObrotorPermissionManager permissionManager) : base(eventAggregator, jobDefinitionService)
		{
			_permissionManager = permissionManager;
		}

		protected override bool RetrievePermission()
		{
			// Allowed only if the permission manager grants the named right to the current user.
			return _permissionManager.IsCurrentUserAllowed("pmConfigureDevices");
		}

		protected override void ApplyPermission()
		{
			// Content of any other type is left unchanged. All three edit flags are the inverse of
			// IsDisabled.
			if (Content is PluginSettingsView pluginSettingsView)
			{
				pluginSettingsView.HasUserEditPermission = !IsDisabled;
				pluginSettingsView.CustomSettingViewHasUserEditJobsPermission = !IsDisabled;
				pluginSettingsView.HasUserEditSharedPluginSettingsPermission = !IsDisabled;
			}
		}
	}
}
