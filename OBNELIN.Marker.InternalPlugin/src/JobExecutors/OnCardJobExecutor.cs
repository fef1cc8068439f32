using OBNELIN.Marker.Job.Executor;
using JobElementExecutor = OBNELIN.Marker.Job.Executor.JobElementExecutor;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;
using System.Windows.Controls;

namespace OBNELIN.Marker.InternalPlugin.JobExecutors
{
    /// <summary>
    /// Job executor that uploads the job to the card as one list, which the card then runs on
    /// its own; the list can be kept there for later runs or stored as a stand-alone job.
    /// </summary>
    [PluginMetadata("On-Card Job Executor", "Job executor that runs the job as one list on the card")]
    public class OnCardJobExecutor : BaseThreadCoordinatedJobExecutor
    {
        /// <summary>
        /// A profile easily used for this job executor.
        /// </summary>
        public class Profile : BaseJobExecutorProfile
        {
            public override System.Type JobExecutorType { get { return (typeof(OnCardJobExecutor)); } }

            public Profile()
            {
                ExecutorOptions = JobElementExecutor.ExecutorOptions.ALL_ACTIVE |
                                  JobElementExecutor.ExecutorOptions.OBEY_LAYER_STATE;

                // The whole job goes into a single list on the card.
                IsSingleList = true;

                // One list, number 0, unless the caller maps its own list number.
                ListPoolMap.Clear();
                ListPoolMap.Add(0, PoolType.Default);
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
