/*
 * Declares a job executor plugin that adds no behaviour of its own beyond what
 * BaseThreadCoordinatedJobExecutor provides, apart from the defaults set in its nested Profile.
 */
using System;
using System.IO;
using System.Windows.Controls;
using OBNELIN.Marker.Plugin.GUI;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Job.Executor.JobElementExecutor;

namespace OBNELIN.Marker.Job.Executor
{
    [PluginMetadata("Dry Job Executor", "Dry job executor that is controlled by the host application")]
    class DryJobExecutor : BaseThreadCoordinatedJobExecutor
    {
#region Internal
        public class Profile : BaseJobExecutorProfile
        {
            public override Type JobExecutorType => typeof(DryJobExecutor);

            public Profile()
            {
                ExecutorOptions = ExecutorOptions.Rebuild;
                LoopIterationSync = false;

                // The job runs once, skips dynamic content updates, conditions and the scan
                // controller, and still validates the job and calculates statistics.
                MaxExecutions = 1;
                IgnoreDynamicContentUpdate = true;
                IgnoreCondition = true;
                IgnoreScanController = true;
                PrepareJobValidation = true;
                CalculateStatistics = true;

                // Inherited entries are cleared first, so the map holds only these six keys: keys
                // 0 to 3 use static pools and keys 10 and 11 use stream pools.
                ListPoolMap.Clear();
                ListPoolMap.Add(0, PoolType.Static);
                ListPoolMap.Add(1, PoolType.Static);
                ListPoolMap.Add(2, PoolType.Static);
                ListPoolMap.Add(3, PoolType.Static);
                ListPoolMap.Add(10, PoolType.Stream);
                ListPoolMap.Add(11, PoolType.Stream);

                // The filter list is emptied, so the black list starts with no entries.
                FilterType = ListType.Black;
                Filters.Clear();
            }
        }
#endregion

#region IPlugin implementation
        public override void Initialize()
        {
            //intentionally left blank
        }
#endregion

#region BaseJobExecutor implementation
        /// <summary>
        /// Returns no control for any id.
        /// </summary>
        protected override Control DoShowUI(string id) => null;
        protected override void DoShowUICallback(PluginSettingsView settingsView)
        {
        }

        /// <summary>
        /// Applies nothing from the given profile beyond what the base class does.
        /// </summary>
        protected override void ApplyCustomProfile(BaseJobExecutorProfile jobExecutorProfile) { }
#endregion
    }
}
