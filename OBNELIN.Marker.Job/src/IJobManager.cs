/*
 * Declares the job services a caller uses: creating jobs and element holders, writing and reading
 * jobs to files or streams, making executor profiles and running jobs, validating them, naming
 * their variable scope, and drawing them as pictures. A run can be chosen by executor type or by a
 * ready profile. Each run comes as a blocking call or as a task, and a dry run fills statistics
 * without marking. Rendering produces either a PNG file or an image control.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Media;
using GlmSharp;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Job.Executor;
using OBNELIN.Marker.JobElement;

namespace OBNELIN.Marker.Job
{
    /// <summary>
    /// Creates, saves, loads, validates, renders and runs jobs.
    /// </summary>
    public interface IJobManager
    {
        JobDefinition CreateNewJob(string jobLabel);

        JobElementHolder CreateJobElementHolder(BaseJobElement jobElement, int penNumber, string label, Guid jobElementID);

        void SaveJob(JobDefinition jobDefinition, string filePath);

        void SaveJob(JobDefinition jobDefinition, Stream targetStream);

        void ExportJob(JobDefinition jobDefinition, Stream targetStream, string serializationType);

        LoadJobDefinitionResult LoadJob(string filePath);

        LoadJobDefinitionResult LoadJob(Stream sourceStream);

        /// <summary>
        /// Gives a profile that can be adjusted (statistics, stage handler, options) before it is
        /// passed to the profile overloads of RunSync or RunAsync.
        /// </summary>
        BaseJobExecutorProfile GenerateJobExecutorProfile(Type jobExecutorType);

        void RunSync(JobDefinition jobDefinition, Type jobExecutorType, CancellationTokenSource cancellationTokenSource = null);

        void RunSync(JobDefinition jobDefinition, BaseJobExecutorProfile jobExecutorProfile, CancellationTokenSource cancellationTokenSource = null);

        Task RunAsync(JobDefinition jobDefinition, Type jobExecutorType, CancellationTokenSource cancellationTokenSource = null);

        Task RunAsync(JobDefinition jobDefinition, BaseJobExecutorProfile jobExecutorProfile, CancellationTokenSource cancellationTokenSource = null);

        /// <summary>
        /// The handler, when given, is called for each finished stage of each element, which lets a
        /// caller follow the build.
        /// </summary>
        Task DryRunAsync(JobDefinition jobDefinition, bool calculateStatistics = true, CancellationTokenSource cancellationTokenSource = null, EventHandler<ProcessingStageFinishedEventArgs> processingStageFinishedHandler = null);

        (HashSet<JobValidatorCategory> Categories, string Message) ValidateJobDefinition(JobDefinition jobDefinition, WorkspaceConfiguration workspaceConfiguration, JobValidatorCategory categories, bool isVerbose, Dictionary<string, dmat4> processTrafos = null);

        (HashSet<JobValidatorCategory> Categories, string Message, bool IsValid) ValidateJobDefinition(JobDefinition jobDefinition, WorkspaceConfiguration workspaceConfiguration);

        string GetOrRegisterVariableScope(JobDefinition jobDefinition);

        /// <summary>
        /// size is the edge of the square picture in pixels, and scale enlarges the view of the
        /// workspace.
        /// </summary>
        void RenderAsBitmap(JobDefinition jobDefinition, string filePath, int size, double scale = 1.0, Color? background = null);

        Image RenderAsImage(JobDefinition jobDefinition, int size, double scale = 1.0, Color? background = null);
    }
}
