namespace OBNELIN.MarkerPlugin.Devices.Laser
{
    /// <summary>
    /// Help topics the laser setting views open.
    /// </summary>
    public static class HelpWindow
    {
        public const string HELP_CO2_LASER_SETTING = "nameddest_Chapter_Laser-Controller-Configuration";
    }
}
