namespace OBNELIN.MarkerPlugin.Devices.Laser
{
  using OBNELIN.Marker.Configuration;
  using OBNELIN.Marker.Device.GUI;
  using OBNELIN.Marker.Plugin;
  using OBNELIN.Marker.Plugin.GUI;
  using OBNELIN.Marker.Profile.Model;

  using System;
  using System.IO;
  using System.Windows.Controls;

  /// <summary>
  /// This class implements the <see cref="CommonLaserSettingsView"/> initialization behalf.
  /// </summary>
  internal class CommonLaserControllerPlugin
  {
    #region Public Properties

    /// <summary>
    /// Gets or sets the <see cref="IConfigurationManager"/>.
    /// </summary>
    public IConfigurationManager ConfigurationManager { get; set; }

    /// <summary>
    /// Gets or sets the <see cref="LaserProfile"/>.
    /// </summary>
    public LaserProfile LaserProfile { get; set; }

    /// <summary>
    /// Gets or sets the delegate for showing the UI.
    /// </summary>
    public Func<string, Control> DoShowUIDelegate { get; set; }

    /// <summary>
    /// Gets or sets the delegate for the callback method implementation.
    /// </summary>
    public Action<PluginSettingsView> DoShowUICallbackDelegate { get; set; }

    #endregion Public Properties

    #region Public Methods

    /// <summary>
    /// Shows the GUI UI.
    /// </summary>
    /// <param name="id">
    /// The identifier.
    /// </param>
    /// <returns>
    /// Returns the UI control that should be used.
    /// </returns>
    public Control ShowUI(string id)
    {
      // A missing project configuration becomes a fresh PluginConfiguration, so the view gets its
      // default paths instead of throwing.
      var configuration = this.ConfigurationManager.LoadConfiguration<PluginConfiguration>("Plugin", ConfigurationLevel.User) ?? new PluginConfiguration();
      // If no delegate is set, view is null and null is returned.
      var view = this.DoShowUIDelegate?.Invoke(id);

      if (view is CommonLaserSettingsView commonLaserSettingsView)
      {
        commonLaserSettingsView.PowerCorrectionPath = configuration.LastUsedPaths.PowerCorrection;
        commonLaserSettingsView.PowerCalibrationPath = configuration.LastUsedPaths.PowerCalibration;
      }
       
      return view;
    }

    /// <summary>
    /// The callback method for the <see cref="CommonLaserSettingsView"/>.
    /// </summary>
    /// <param name="settingsView">
    /// The UI control.
    /// </param>
    public void ShowUICallback(PluginSettingsView settingsView)
    {
      // The configuration is reloaded here rather than kept from ShowUI, so the values saved are
      // the latest on disk.
      var configuration = this.ConfigurationManager.LoadConfiguration<PluginConfiguration>("Plugin", ConfigurationLevel.User) ?? new PluginConfiguration();

      // Path.GetDirectoryName returns null for a null file name, and Directory.Exists(null) is
      // false, so an empty profile path leaves the stored folder unchanged.
      string powerCorrectionPath = Path.GetDirectoryName(this.LaserProfile.PowerCorrectionFile);
      if(Directory.Exists(powerCorrectionPath))
        configuration.LastUsedPaths.PowerCorrection = powerCorrectionPath;

      string powerCalibrationPath = Path.GetDirectoryName(this.LaserProfile.PowerCalibrationFile);
      if (Directory.Exists(powerCalibrationPath))
        configuration.LastUsedPaths.PowerCalibration = powerCalibrationPath;

      // The configuration is saved even when neither folder changed.
      this.ConfigurationManager.SaveConfiguration(configuration, "Plugin", ConfigurationLevel.User);

      // This runs after the save, so a derived callback sees the updated folders.
      this.DoShowUICallbackDelegate?.Invoke(settingsView);
    }
    #endregion
  }
}
