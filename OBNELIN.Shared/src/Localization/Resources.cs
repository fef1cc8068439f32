using System.Windows.Markup;

[assembly: XmlnsDefinition("http://obnelin.com/OBNELIN.Marker.Shared/Localization", "OBNELIN.Shared.Localization")]

namespace OBNELIN.Shared.Localization
{
    /// <summary>
    /// Texts of the shared settings views (xmlns http://obnelin.com/OBNELIN.Marker.Shared/Localization).
    /// </summary>
    public static class Resources
    {
        /// <summary>
        /// These are static get-only properties, so XAML can reach them with x:Static under the
        /// xmlns that the XmlnsDefinition attribute maps to this namespace.
        /// </summary>
        public static string CommonActiveScanControllers => "Active scan controllers";
        public static string IterationLevelAll => "All";
        public static string JobelementSmevoSettingsViewHeaderEcecute => "Execute";
        public static string JobelementSmevoSettingsViewHeaderIterations => "Iterations";
        public static string SmevoSettingsViewExecutionsToolTip => "Number of times the element is marked";
        public static string SmevoSettingsViewInfoPasses => "Infinite passes";
        public static string SmevoSettingsViewLabelExecutions => "Executions";
        public static string VG_ExecutionSequences => "Execution sequences";
    }
}
