using System;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.Marker.Job;
using Prism.Services.Dialogs;

namespace OBNELIN.Marker.GUI.Renderer2D.Views
{
	/// <summary>
	/// Job settings dialog ("ConfigureJobRequest"): takes the job, the request ID and the active
	/// tab from the dialog parameters and hands the ID back so the caller can match the answer.
	/// </summary>
	public class JobSettingsViewModel : BaseDialogAwareViewModel
	{
		private JobDefinition _job;
		private int _activeTabIndex;
		private Guid _id;
		private Action<int> _activeTabIndexChanged;

		public JobDefinition Job
		{
			get => _job;
			set => SetProperty(ref _job, value);
		}

		public int ActiveTabIndex
		{
			get => _activeTabIndex;
			set
			{
				if (SetProperty(ref _activeTabIndex, value))
					_activeTabIndexChanged?.Invoke(value);
			}
		}

		public override void DoOnDialogOpened(IDialogParameters parameters)
		{
			parameters.TryGetValue("ID", out _id);
			parameters.TryGetValue("ActiveTabIndexChanged", out _activeTabIndexChanged);
			if (parameters.TryGetValue("Job", out JobDefinition job))
				Job = job;
			if (parameters.TryGetValue("ActiveTabIndex", out int activeTabIndex))
				ActiveTabIndex = activeTabIndex;
		}

		protected override void AppendResultParameters(IDialogParameters dialogParameters)
		{
			base.AppendResultParameters(dialogParameters);
			dialogParameters.Add("ID", _id);
		}
	}
}
