using OBNELIN.Marker.Job.Executor;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;
using System.Windows.Controls;

namespace OBNELIN.Marker.InternalPlugin.JobExecutors
{
    /// <summary>
    /// Job executor controlled by the host that runs the job elements one after the other on a
    /// single executor, without loop synchronisation or statistics.
    /// </summary>
    [PluginMetadata("Simple Job Executor", "Simple job executor that is controlled by the host application")]
    public class SimpleJobExecutor : BaseThreadCoordinatedJobExecutor
    {
        /// <summary>
        /// A profile easily used for this job executor.
        /// </summary>
        public class Profile : BaseJobExecutorProfile
        {
            public override System.Type JobExecutorType { get { return (typeof(SimpleJobExecutor)); } }

            public Profile()
            {
                ConcurrentExecutors = 1;

                // Lists 0 to 3 hold whole elements, lists 10 and 11 stream large ones.
                ListPoolMap.Clear();
                ListPoolMap.Add(0, PoolType.Static);
                ListPoolMap.Add(1, PoolType.Static);
                ListPoolMap.Add(2, PoolType.Static);
                ListPoolMap.Add(3, PoolType.Static);
                ListPoolMap.Add(10, PoolType.Stream);
                ListPoolMap.Add(11, PoolType.Stream);
            }
        }

        public override void Initialize()
        {
        }

        /// <summary>
        /// The plugin has no settings view, so null is returned.
        /// </summary>
        protected override Control DoShowUI(string id) => null;

        protected override void DoShowUICallback(PluginSettingsView settingsView)
        {
        }

        protected override void ApplyCustomProfile(BaseJobExecutorProfile jobExecutorProfile)
        {
        }
    }
}
