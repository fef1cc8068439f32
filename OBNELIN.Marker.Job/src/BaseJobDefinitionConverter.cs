/*
 * Base class for plugins that write a JobDefinition to a stream and read a LoadJobDefinitionResult
 * back. The constructor sets the label to empty and the version to 1, then resolves the job
 * factory, so CreateJob works once the object exists. CreateJob passes each new job to an
 * overridable hook, which lets a subclass stamp the version it will write. Subclass constructors
 * run after this one, so they can overwrite the label and version defaults.
 */
using System;
using System.IO;
using OBNELIN.Marker.DependencyFactory;
using OBNELIN.Marker.Job.Executor;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;

namespace OBNELIN.Marker.Job
{
    public abstract class BaseJobDefinitionConverter : BasePlugin, Common.Serialization.ISerializationConverter<JobDefinition, LoadJobDefinitionResult>
    {
        /// <summary>
        /// Resolved once in the constructor and reused by every CreateJob call; it builds a job
        /// from its label.
        /// </summary>
        Func<string, JobDefinition> _jobDefinitionFactory;

        protected BaseJobDefinitionConverter()
        {
            SerializationLabel = String.Empty;
            SerializationVersion = 1;

            InjectDependencies();
        }

        void InjectDependencies()
        {
            _jobDefinitionFactory = InstanceResolver.Create<Func<string, JobDefinition>>();
        }

        /// <summary>
        /// Should be used whenever a job is to be created for use with this converter so the job knows what version to write.
        /// </summary>
        public JobDefinition CreateJob(string jobLabel)
        {
            var job = _jobDefinitionFactory(jobLabel);
            WriteJobDefinitionVersion(job);
            return job;
        }

        /// <summary>
        /// Empty by default, so unless a subclass overrides it, jobs come back exactly as the
        /// factory built them.
        /// </summary>
        protected virtual void WriteJobDefinitionVersion(JobDefinition jobDefinition) { }

        public string SerializationType { get; protected set; }
        public string SerializationLabel { get; protected set; }
        public int SerializationVersion { get; protected set; }
        public bool NeedsDryRun { get; protected set; }

        public abstract void Serialize(JobDefinition jobDefinition, Stream targetStream);
        public abstract LoadJobDefinitionResult Deserialize(Stream sourceStream);

        /// <summary>
        /// Sealed so subclasses keep the base plugin settings UI; it only forwards to the base.
        /// </summary>
        public sealed override PluginSettingsView ShowUI(string id)
        {
            return base.ShowUI(id);
        }

        public sealed override void ShowUICallback(PluginSettingsView settingsView)
        {
            base.ShowUICallback(settingsView);
        }

        /// <summary>
        /// Default returns an empty string and does not read the stream.
        /// </summary>
        public virtual string ReadSerializationVersion(Stream sourceStream)
        {
            return string.Empty;
        }

        /// <summary>
        /// By default the dry-run callback is ignored and the plain two-argument Serialize runs.
        /// </summary>
        public virtual void Serialize(JobDefinition jobDefinition, Stream targetStream, Action<EventHandler<ProcessingStageFinishedEventArgs>> dryRunner)
        {
            Serialize(jobDefinition, targetStream);
        }
    }
}
