using System;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;

namespace OBNELIN.Marker.Job.Executor
{
    /// <summary>
    /// Base class for job runners; derived classes raise the start, end and per-element events
    /// through the On methods.
    /// </summary>
    public abstract class BaseJobExecutor : BasePlugin
	{
		/// <summary>
		/// Fired before the jobs list processing is started
		/// </summary>
		public event Action RunJobStarted;

		/// <summary>
		/// Fired after the jobs list processing has ended
		/// </summary>
		public event Action RunJobEnded;

		/// <summary>
		/// Fired after the Job SetList method has been called
		/// </summary>
		public event Action<BaseJobElement> JobElementSetListCalled;

		/// <summary>
		/// Fired after the Job ExecuteList method has been called
		/// </summary>
		public event Action<BaseJobElement> JobElementExecuteListCalled;

		/// <summary>
		/// Stores a job executor profile
		/// </summary>
		protected internal virtual BaseJobExecutorProfile JobExecutorProfile { get; protected set; }

		/// <summary>
		/// Gets or sets the cancellation token source
		/// </summary>
		public virtual System.Threading.CancellationTokenSource CancellationTokenSource { get; set; }

		/// <summary>
		/// Shows the plugin UI
		/// </summary>
		/// <returns>PluginSettingsView</returns>
		public sealed override PluginSettingsView ShowUI(string id) => base.ShowUI(id);

		/// <summary>
		/// Does something once you're done with the plugin UI
		/// </summary>
		/// <param name="settingsView">The plugin views</param>
		public sealed override void ShowUICallback(PluginSettingsView settingsView) => base.ShowUICallback(settingsView);

		/// <summary>
		/// Runs a job executor
		/// </summary>
		protected internal virtual void Run(JobDefinition jobDefinition, string variableScopeName) { }

		/// <summary>
		/// Execute a single list execution
		/// </summary>
		protected internal virtual void ExecuteSingleList(JobDefinition jobDefinition, BaseScanController scanController) { }

		/// <summary>
		/// Does something with a job excutor profile and is used to apply a profile internaly
		/// </summary>
		protected virtual void ApplyBaseProfile(BaseJobExecutorProfile jobExecutorProfile) { }

		/// <summary>
		/// The profile is stored before the hooks run, so both hooks can read JobExecutorProfile;
		/// base settings are applied before custom ones.
		/// </summary>
		internal void ApplyProfile(BaseJobExecutorProfile jobExecutorProfile)
		{
			JobExecutorProfile = jobExecutorProfile;
			ApplyBaseProfile(jobExecutorProfile);
			ApplyCustomProfile(jobExecutorProfile);
		}

		/// <summary>
		/// Does something with a job excutor profile and is used to apply a custom profile to a derivatives of the JobEcecutor classes 
		/// </summary>
		protected abstract void ApplyCustomProfile(BaseJobExecutorProfile jobExecutorProfile);

		/// <summary>
		/// Raises the RunJobStarted event
		/// </summary>
		protected virtual void OnRunJobStarted()
		{
			// Handlers run synchronously on the caller's thread, and an exception from a handler
			// reaches the caller.
			RunJobStarted?.Invoke();
		}

		/// <summary>
		/// Raises the RunJobEnded event
		/// </summary>
		protected virtual void OnRunJobEnded()
		{
			RunJobEnded?.Invoke();
		}

		/// <summary>
		/// Raises the JobElementExecuteListCalled event
		/// </summary>
		/// <param name="jobElement">The BaseJobElement which was sent with the event</param>
		protected virtual void OnJobElementExecuteListCalled(BaseJobElement jobElement)
		{
			JobElementExecuteListCalled?.Invoke(jobElement);
		}

		/// <summary>
		/// Raises the JobElementSetListCalled event
		/// </summary>
		/// <param name="jobElement">The BaseJobElement which was sent with the event</param>
		protected virtual void OnJobElementSetListCalled(BaseJobElement jobElement)
		{
			JobElementSetListCalled?.Invoke(jobElement);
		}
	}
}
