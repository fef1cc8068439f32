using OBNELIN.Marker.Job;
using OBNELIN.Marker.Job.Executor;
using JobElementExecutor = OBNELIN.Marker.Job.Executor.JobElementExecutor;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.JobElement.Plugin;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;
using System.Windows.Controls;

namespace OBNELIN.Marker.InternalPlugin.JobExecutors
{
    /// <summary>
    /// Quick job executor that is controlled by the host application.
    /// </summary>
    [PluginMetadata("Quick Job Executor", "Quick job executor that is controlled by the host application")]
    public class QuickJobExecutor : BaseThreadCoordinatedJobExecutor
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
            public override System.Type JobExecutorType { get { return (typeof(QuickJobExecutor)); } }


            /// <summary>
            /// Initializes an instance of the QuickJobExecutor.Profile class.
            /// </summary>
            public Profile()
            {
                // These options are the same set as the on-host profile's, so executor behaviour
                // differs only in the settings that follow.
                ExecutorOptions = JobElementExecutor.ExecutorOptions.ALL_ACTIVE |
                                  JobElementExecutor.ExecutorOptions.OBEY_LAYER_STATE |
                                  JobElementExecutor.ExecutorOptions.RETURN_FOCUS_MARKER;

                LoopIterationSync = true;

                // The on-host profile does not set this. Here layers that are not active are
                // skipped in addition to obeying layer state.
                IgnoreNonActiveLayers = true;

                // Clearing first leaves the map holding only the six entries below, whatever the
                // base profile added.
                ListPoolMap.Clear();
                // Only lists 0 to 3 go to PoolOne. Lists 4 to 9 stay unmapped in this profile,
                // unlike the on-host one, which maps 0 to 9.
                ListPoolMap.Add(0, PoolType.PoolOne);
                ListPoolMap.Add(1, PoolType.PoolOne);
                ListPoolMap.Add(2, PoolType.PoolOne);
                ListPoolMap.Add(3, PoolType.PoolOne);

                // Only lists 10 and 11 go to PoolTwo, compared with 10 to 13 in the on-host
                // profile.
                ListPoolMap.Add(10, PoolType.PoolTwo);
                ListPoolMap.Add(11, PoolType.PoolTwo);

                // With a whitelist, only job elements matching a type listed below are taken by
                // this executor.
                FilterType = ListType.Whitelist;

                // The list is cleared so that base-profile entries cannot widen the whitelist.
                Filters.Clear();
                // Base classes are listed here so that all markable and flow elements derived from
                // them are accepted. The three automations after them are the only other element
                // types allowed.
                Filters.Add(typeof(BaseMarkableJobElement));
                Filters.Add(typeof(BaseFlowJobElement));
                Filters.Add(typeof(InProgressAutomation));
                Filters.Add(typeof(JobSettingsAutomation));
                Filters.Add(typeof(SetCorrectionFileIndexAutomation));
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
            return (new QuickJobExecutorSettingView());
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
