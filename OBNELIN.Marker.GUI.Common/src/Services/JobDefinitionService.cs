using System.Collections.ObjectModel;
using Prism.Events;
using OBNELIN.Marker.GUI.Common.JobItems;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.UndoRedo;

namespace OBNELIN.Marker.GUI.Common.Services
{
    /// <summary>
    /// The jobs open in the GUI: all of them, the active one with its undo history, the selected
    /// items of the active job and the jobs running now. Jobs enter <see cref="RunningJobs"/>
    /// on <see cref="JobStartedEvent"/> and leave on <see cref="JobFinishedEvent"/> or
    /// <see cref="ExecutionErrorEvent"/>.
    /// </summary>
    public class JobDefinitionService
    {
        public JobDefinitionService(IEventAggregator eventAggregator)
        {
            eventAggregator.GetEvent<JobStartedEvent>().Subscribe(x => RunningJobs.Add(new RunningJob(x.Job, x.IsSimulation)), ThreadOption.UIThread, true);
            eventAggregator.GetEvent<JobFinishedEvent>().Subscribe(x => RemoveRunningJob(x.Job), ThreadOption.UIThread, true);
            eventAggregator.GetEvent<ExecutionErrorEvent>().Subscribe(x => RemoveRunningJob(x.Job), ThreadOption.UIThread, true);
            eventAggregator.GetEvent<JobClosedEvent>().Subscribe(job => Jobs.Remove(job), ThreadOption.UIThread, true);
        }

        public ObservableCollection<JobDefinition> Jobs { get; } = new ObservableCollection<JobDefinition>();

        /// <summary>The active job and its undo history; both null while no job is active.</summary>
        public (JobDefinition, IUndoRedoManager<JobDefinition>) ActiveJobDefinitionTuple { get; set; }

        public JobDefinition ActiveJobDefinition => ActiveJobDefinitionTuple.Item1;

        /// <summary>The file the active job was opened from or saved to; empty for a new job.</summary>
        public string ActiveJobPath { get; set; } = string.Empty;

        public ObservableCollection<BaseSelectedJobItem> SelectedItems { get; } = new ObservableCollection<BaseSelectedJobItem>();

        public ObservableCollection<RunningJob> RunningJobs { get; } = new ObservableCollection<RunningJob>();

        /// <summary>Number of previews running now.</summary>
        public int ActivePreviewCount { get; set; }

        private void RemoveRunningJob(JobDefinition jobDefinition)
        {
            var runningJob = RunningJobs.FirstOrDefault(x => x.JobDefinition == jobDefinition);
            if (runningJob != null)
                RunningJobs.Remove(runningJob);
        }
    }

    /// <summary>
    /// A job being executed or simulated.
    /// </summary>
    public class RunningJob
    {
        public RunningJob(JobDefinition jobDefinition, bool isSimulation)
        {
            JobDefinition = jobDefinition;
            IsSimulation = isSimulation;
        }

        public JobDefinition JobDefinition { get; }

        public bool IsSimulation { get; }
    }
}
