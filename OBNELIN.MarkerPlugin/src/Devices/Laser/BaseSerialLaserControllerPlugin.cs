namespace OBNELIN.MarkerPlugin.Devices.Laser
{
  using OBNELIN.Marker.Device.GUI;
  using OBNELIN.Marker.Device.LaserController;
  using OBNELIN.Marker.Plugin.GUI;

  using System.Windows.Controls;

  /// <summary>
  /// The base class for serial laser controls within plugins of the marker software.
  /// </summary>
  public abstract class BaseSerialLaserControllerPlugin : BaseSerialLaserController
  {
    /// <summary>
    /// Same wiring as BaseLaserControllerPlugin, only on top of BaseSerialLaserController; the
    /// helper routes the sealed UI hooks back to the overridable DoDoDo methods.
    /// </summary>
    private readonly CommonLaserControllerPlugin _commonLaserControllerPlugin;

    protected BaseSerialLaserControllerPlugin()
    {
      // LaserProfile and ConfigurationManager are taken from the base class during construction,
      // so the helper only sees them if BaseSerialLaserController has set them by then.
      this._commonLaserControllerPlugin = new CommonLaserControllerPlugin
      {
        LaserProfile = this.LaserProfile,
        ConfigurationManager = this.ConfigurationManager,
        DoShowUIDelegate = this.DoDoDoShowUI,
        DoShowUICallbackDelegate = this.DoDoDoShowUICallback
      };
    }

    /// <inheritdoc />
    protected sealed override Control DoDoShowUI(string id)
    {
      // The helper fills in the last used folders only when the returned view is a
      // CommonLaserSettingsView.
      var control = this._commonLaserControllerPlugin.ShowUI(id);
      return control;
    }

    /// <summary>
    /// This is a wrapper for the intern <see cref="DoDoShowUI"/> function. In this way any new function can be implemented into the
    /// <see cref="BaseSerialLaserControllerPlugin"/> without the need to change all plugins that are derived from this class.
    /// This function should be override by any plugin that should set some additional controls into the UI.
    /// Otherwise the actual UI is created.
    /// </summary>
    /// <param name="id">The ID of the currently configured device of this type.</param>
    /// <returns>The UI control for the device configuration.</returns>
    protected virtual Control DoDoDoShowUI(string id)
    {
      // Overrides that return a different control do not get the saved folders filled in.
      return new CommonLaserSettingsView();
    }

    /// <inheritdoc />
    protected sealed override void DoDoShowUICallback(PluginSettingsView settingsView)
    {
      // The folder configuration is saved before the derived callback runs.
      this._commonLaserControllerPlugin.ShowUICallback(settingsView);
    }

    /// <summary>
    /// This is a wrapper for the intern <see cref="DoDoShowUICallback"/> function. In this way any new function can be implemented into the
    /// <see cref="BaseSerialLaserControllerPlugin"/> without the need to change all plugins that are derived from this class.
    /// This function should be overriden by any plugin that should use some additional controls within the UI.
    /// Since there is no intern implementation of this function there is no need to call any base functions.
    /// </summary>
    /// <param name="settingsView">The GUI settings view.</param>
    protected virtual void DoDoDoShowUICallback(PluginSettingsView settingsView)
    {
    }
  }
}
