using OBNELIN.Marker.Job.Executor;
using JobElementExecutor = OBNELIN.Marker.Job.Executor.JobElementExecutor;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;
using System.Windows.Controls;

namespace OBNELIN.Marker.InternalPlugin.JobExecutors
{
    /// <summary>
    /// Job executor that is controlled by the host application.
    /// </summary>
    [PluginMetadata("On-Host Job Executor", "Job executor that is controlled by the host application")]
    public class OnHostJobExecutor : BaseThreadCoordinatedJobExecutor
    {
        //*********************************************************************
        #region public class Profile

        /// <summary>
        /// A profile easily used for this job executor.
        /// </summary>
        public class Profile : BaseJobExecutorProfile
        {
            /// <summary>
            /// The type of the JobExecutor.
            /// </summary>
            public override System.Type JobExecutorType { get { return (typeof(OnHostJobExecutor)); } }


            /// <summary>
            /// Initializes an instance of the OnHostJobExecutor.Profile class.
            /// </summary>
            public Profile()
            {
                // These options match the quick executor profile, so both executors start from the
                // same element selection, layer handling and focus marker behaviour. Only the
                // pools and filters differ.
                ExecutorOptions = JobElementExecutor.ExecutorOptions.ALL_ACTIVE |
                                  JobElementExecutor.ExecutorOptions.OBEY_LAYER_STATE |
                                  JobElementExecutor.ExecutorOptions.RETURN_FOCUS_MARKER;

                LoopIterationSync = true;

                CalculateStatistics = true;

                // Clearing first leaves the map holding only the entries below, whatever the base
                // profile put there.
                ListPoolMap.Clear();
                // Lists 0 to 9 go to PoolOne. Together with 10 to 13 below, this profile maps
                // fourteen consecutive list numbers.
                for (int i = 0; i < 10; i++)
                    ListPoolMap.Add(i, PoolType.PoolOne);

                // Lists 10 to 13 go to PoolTwo. The quick executor maps only 10 and 11 there, so
                // these two profiles differ in the lists they cover.
                ListPoolMap.Add(10, PoolType.PoolTwo);
                ListPoolMap.Add(11, PoolType.PoolTwo);
                ListPoolMap.Add(12, PoolType.PoolTwo);
                ListPoolMap.Add(13, PoolType.PoolTwo);
            }
        }

        #endregion

        //*********************************************************************
        #region public override void Initialize()

        /// <summary>
        /// Initializes the JobExecutor. Need to be called before the first use.
        /// </summary>
        public override void Initialize()
        {
        }

        #endregion
        //*********************************************************************
        #region protected override Control DoShowUI(string id)

        /// <summary>
        /// Shows the UI to configure the plugin.
        /// </summary>
        /// <param name="id">The unique id of the view.</param>
        /// <returns>The control that represents the view.</returns>
        protected override Control DoShowUI(string id)
        {
            // A new view instance is built on every call, so no view state is kept between
            // openings.
            return (new OnHostJobExecutorSettingView());
        }

        #endregion
        //*********************************************************************
        #region protected override void DoShowUICallback(PluginSettingsView settingsView)

        /// <summary>
        /// Shows the UI to configure the plugin.
        /// </summary>
        /// <param name="settingsView">The view of the settings.</param>
        protected override void DoShowUICallback(PluginSettingsView settingsView)
        {
        }

        #endregion
        //*********************************************************************
        #region protected override void ApplyCustomProfile(BaseJobExecutorProfile jobExecutorProfile)

        /// <summary>
        /// Applies a custom profile to the JobExecutor.
        /// </summary>
        /// <param name="jobExecutorProfile">The custom profile that needs to be applied.</param>
        protected override void ApplyCustomProfile(BaseJobExecutorProfile jobExecutorProfile)
        {
        }

        #endregion
    }
}
