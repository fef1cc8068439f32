/*
 * Implements the job services over injected factories, the plug-ins' job definition converters, a
 * jobs validator and an optional variable manager. Converters are sorted once, highest
 * serialization version first, so the first entry is the default for creating and writing jobs.
 * Loading buffers the stream and probes the converters in that same order. A run builds an
 * executor from a profile and passes it the job with its variable scope, and the task overloads
 * wrap the blocking one in Task.Run. Dry runs serve both serialization, through a callback handed
 * to the converter, and rendering, which draws each graphic from the stage events of the run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GlmSharp;
using OBNELIN.Marker.Common.VariableManager;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Job.Executor;
using OBNELIN.Marker.Job.Executor.JobElementExecutor;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommandWrapper;
using SkiaSharp;

namespace OBNELIN.Marker.Job
{
    /// <summary>
    /// The job services of the Marker API. Jobs are written and read by the job definition
    /// converters the plug-ins provide (the one with the highest serialization version unless a
    /// type is asked for), and run by the job executor a profile names.
    /// </summary>
    internal class JobManager : IJobManager
    {
        /// <summary>
        /// Sorted by falling SerializationVersion in the constructor; each lookup below takes the
        /// first match, so this order decides which converter wins.
        /// </summary>
        private readonly IList<BaseJobDefinitionConverter> _jobDefinitionConverters;
        /// <summary>
        /// Used by CreateNewJob only when no converter is loaded.
        /// </summary>
        private readonly Func<string, JobDefinition> _jobDefinitionFactory;
        private readonly Func<Type, BaseJobExecutorProfile> _jobExecutorProfileFactory;
        private readonly Func<BaseJobExecutorProfile, BaseJobExecutor> _jobExecutorFactory;
        /// <summary>
        /// Builds a wrapper for a metafile command that maps element points to pixels through the
        /// given function; Render uses it to append commands to an SKPath.
        /// </summary>
        private readonly Func<BaseMetafileCommand, Func<dvec3, SKPoint>, BaseMetafileCommandWrapper> _metafileCommandWrapperFactory;
        private readonly JobsValidator _jobsValidator;
        /// <summary>
        /// May be null; GetOrRegisterVariableScope then returns the scope name without registering
        /// anything.
        /// </summary>
        private readonly IVariableManager _variableManager;

        public JobManager(IEnumerable<BaseJobDefinitionConverter> jobDefinitionConverters, Func<string, JobDefinition> jobDefinitionFactory,
            Func<Type, BaseJobExecutorProfile> jobExecutorProfileFactory, Func<BaseJobExecutorProfile, BaseJobExecutor> jobExecutorFactory,
            Func<BaseMetafileCommand, Func<dvec3, SKPoint>, BaseMetafileCommandWrapper> metafileCommandWrapperFactory,
            JobsValidator jobsValidator, IVariableManager variableManager)
        {
            // ToList takes a snapshot, so the list is not re-read later; with converters at
            // versions 3 and 5, the one at 5 comes first.
            _jobDefinitionConverters = jobDefinitionConverters.OrderByDescending(x => x.SerializationVersion).ToList();
            _jobDefinitionFactory = jobDefinitionFactory;
            _jobExecutorProfileFactory = jobExecutorProfileFactory;
            _jobExecutorFactory = jobExecutorFactory;
            _metafileCommandWrapperFactory = metafileCommandWrapperFactory;
            _jobsValidator = jobsValidator;
            _variableManager = variableManager;
        }

        #region Create, save and load

        public JobDefinition CreateNewJob(string jobLabel)
        {
            // The newest converter creates the job; the factory is the fallback for an empty
            // converter list.
            var converter = _jobDefinitionConverters.FirstOrDefault();
            return converter != null ? converter.CreateJob(jobLabel) : _jobDefinitionFactory(jobLabel);
        }

        public JobElementHolder CreateJobElementHolder(BaseJobElement jobElement, int penNumber, string label, Guid jobElementID)
        {
            // The passed element itself is changed: its id and short label are overwritten before
            // it is wrapped.
            jobElement.JobElementID = jobElementID;
            jobElement.PluginMetadata.ShortLabel = label;
            if (jobElement is BaseMarkableJobElement markableJobElement)
            {
                // A markable element with no execution sequence gets one, so the pen number always
                // has a sequence to go to; only the first sequence's outline pen is set.
                if (!markableJobElement.ExecutionSequences.Any()) markableJobElement.ExecutionSequences.Add(new ExecutionSequence());
                markableJobElement.ExecutionSequences.First().OutlinePenNumber = penNumber;
            }

            var jobElementHolder = new JobElementHolder();
            jobElementHolder.SetJobElement(jobElement);
            return jobElementHolder;
        }

        /// <summary>
        /// Writes the job with the converter of the file's extension (e.g. ".rg"), or the default
        /// converter.
        /// </summary>
        public void SaveJob(JobDefinition jobDefinition, string filePath)
        {
            // A path without an extension matches no converter and falls to the default. The match
            // ignores case, and if several converters share a type, the highest version wins
            // through the sort.
            var extension = Path.GetExtension(filePath).TrimStart('.');
            var converter = _jobDefinitionConverters.FirstOrDefault(x => string.Equals(x.SerializationType, extension, StringComparison.OrdinalIgnoreCase))
                            ?? GetDefaultConverter();
            // FileMode.Create overwrites an existing file; the stream is closed even when
            // serialization throws.
            using (var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                Serialize(converter, jobDefinition, fileStream);
        }

        /// <summary>
        /// A stream has no extension to choose by, so the default converter, the one with the
        /// highest version, writes here.
        /// </summary>
        public void SaveJob(JobDefinition jobDefinition, Stream targetStream) => Serialize(GetDefaultConverter(), jobDefinition, targetStream);

        public void ExportJob(JobDefinition jobDefinition, Stream targetStream, string serializationType)
        {
            // Unlike SaveJob by path there is no fallback: an unknown type throws
            // ArgumentException.
            var converter = _jobDefinitionConverters.FirstOrDefault(x => string.Equals(x.SerializationType, serializationType, StringComparison.OrdinalIgnoreCase))
                            ?? throw new ArgumentException($"No job converter writes '{serializationType}'.", nameof(serializationType));
            Serialize(converter, jobDefinition, targetStream);
        }

        public LoadJobDefinitionResult LoadJob(string filePath)
        {
            // The file is closed once LoadJob(Stream) has copied it into memory.
            using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                return LoadJob(fileStream);
        }

        /// <summary>
        /// Reads the job with the converter whose serialization version the stream names; the
        /// default converter when none does.
        /// </summary>
        public LoadJobDefinitionResult LoadJob(Stream sourceStream)
        {
            // The copy lets every converter probe from position 0 and the chosen one read again,
            // even when the source cannot seek.
            var memoryStream = new MemoryStream();
            // A seekable stream left at its end, such as one just written, is rewound; at any
            // other position it is read from where it stands.
            if (sourceStream.CanSeek && sourceStream.Position == sourceStream.Length) sourceStream.Position = 0;
            sourceStream.CopyTo(memoryStream);

            BaseJobDefinitionConverter converter = null;
            // Probed in falling version order, and the first converter that reads its own version
            // from the stream wins; with converters at 5 and 3 and a stream naming 3, the probe at
            // 5 fails and 3 is chosen.
            foreach (var candidate in _jobDefinitionConverters)
            {
                memoryStream.Position = 0;
                if (candidate.ReadSerializationVersion(memoryStream) != candidate.SerializationVersion.ToString()) continue;
                converter = candidate;
                break;
            }

            // Rewound because the last probe left the position where it stopped reading; with no
            // match the default converter still tries to read.
            memoryStream.Position = 0;
            return (converter ?? GetDefaultConverter()).Deserialize(memoryStream);
        }

        /// <summary>
        /// After the constructor's sort the first converter has the highest version; an empty list
        /// throws instead of returning null.
        /// </summary>
        private BaseJobDefinitionConverter GetDefaultConverter() =>
            _jobDefinitionConverters.FirstOrDefault() ?? throw new InvalidOperationException("No job definition converter is loaded.");

        private void Serialize(BaseJobDefinitionConverter converter, JobDefinition jobDefinition, Stream targetStream)
        {
            // The converter receives a callback that dry-runs this job with statistics and the
            // handler it passes, blocking the calling thread until the run ends; a failed run
            // surfaces as an AggregateException from Wait.
            converter.Serialize(jobDefinition, targetStream, handler => DryRunAsync(jobDefinition, true, null, handler).Wait());
        }

        #endregion

        #region Run

        public BaseJobExecutorProfile GenerateJobExecutorProfile(Type jobExecutorType) => _jobExecutorProfileFactory(jobExecutorType);

        public void RunSync(JobDefinition jobDefinition, Type jobExecutorType, CancellationTokenSource cancellationTokenSource = null) =>
            RunSync(jobDefinition, GenerateJobExecutorProfile(jobExecutorType), cancellationTokenSource);

        public void RunSync(JobDefinition jobDefinition, BaseJobExecutorProfile jobExecutorProfile, CancellationTokenSource cancellationTokenSource = null)
        {
            // A new executor is made for each run; the cancellation source may be null and is
            // handed on as it is.
            var jobExecutor = _jobExecutorFactory(jobExecutorProfile);
            jobExecutor.CancellationTokenSource = cancellationTokenSource;

            // A run that prepares the validation registers the job anew, so the validation sees
            // the elements of this run only.
            if (jobExecutorProfile.PrepareJobValidation) _jobsValidator.AddJobDefinition(jobDefinition);

            // The scope is named after the job's internal id, and it is filled with the job's
            // variables only the first time that id is seen.
            jobExecutor.Run(jobDefinition, GetOrRegisterVariableScope(jobDefinition));
        }

        public Task RunAsync(JobDefinition jobDefinition, Type jobExecutorType, CancellationTokenSource cancellationTokenSource = null) =>
            RunAsync(jobDefinition, GenerateJobExecutorProfile(jobExecutorType), cancellationTokenSource);

        /// <summary>
        /// Executor creation, validation registration and the run itself all happen on a
        /// thread-pool thread; exceptions surface through the returned task.
        /// </summary>
        public Task RunAsync(JobDefinition jobDefinition, BaseJobExecutorProfile jobExecutorProfile, CancellationTokenSource cancellationTokenSource = null) =>
            Task.Run(() => RunSync(jobDefinition, jobExecutorProfile, cancellationTokenSource));

        /// <summary>
        /// Builds the job without sending anything to its scan controllers: fills the statistics
        /// and registers its elements for ValidateJobDefinition.
        /// </summary>
        public Task DryRunAsync(JobDefinition jobDefinition, bool calculateStatistics = true, CancellationTokenSource cancellationTokenSource = null, EventHandler<ProcessingStageFinishedEventArgs> processingStageFinishedHandler = null)
        {
            var profile = GenerateJobExecutorProfile(typeof(DryJobExecutor));
            // Both settings go on the profile before the run starts; Render and Serialize observe
            // the build through the handler.
            profile.CalculateStatistics = calculateStatistics;
            profile.ProcessingStageFinishedHandler = processingStageFinishedHandler;
            return RunAsync(jobDefinition, profile, cancellationTokenSource);
        }

        #endregion

        #region Validate

        public (HashSet<JobValidatorCategory> Categories, string Message) ValidateJobDefinition(JobDefinition jobDefinition, WorkspaceConfiguration workspaceConfiguration,
            JobValidatorCategory categories, bool isVerbose, Dictionary<string, dmat4> processTrafos = null) =>
            _jobsValidator.ValidateJobDefinition(jobDefinition, workspaceConfiguration, categories, isVerbose, processTrafos);

        /// <summary>
        /// Runs every validator; the job is valid when none reports a problem.
        /// </summary>
        public (HashSet<JobValidatorCategory> Categories, string Message, bool IsValid) ValidateJobDefinition(JobDefinition jobDefinition, WorkspaceConfiguration workspaceConfiguration)
        {
            // All categories, not verbose; the job counts as valid when the message is null or
            // empty, and the categories are passed through unchanged.
            var (categories, message) = ValidateJobDefinition(jobDefinition, workspaceConfiguration, JobValidatorCategory.All, false);
            return (categories, message, string.IsNullOrEmpty(message));
        }

        #endregion

        /// <summary>
        /// The variable scope of a job is named after its internal id and starts with the job's
        /// variables.
        /// </summary>
        public string GetOrRegisterVariableScope(JobDefinition jobDefinition)
        {
            var scopeName = jobDefinition.InternalID.ToString();
            // Two jobs with the same InternalID share one scope, and variables added to the job
            // after its first registration are not copied again.
            if (_variableManager == null || _variableManager.HasScope(scopeName)) return scopeName;
            _variableManager.RegisterScope(scopeName);
            foreach (var variable in jobDefinition.VariableMap) _variableManager.SetVariable(scopeName, variable.Key, variable.Value);
            return scopeName;
        }

        #region Render

        public void RenderAsBitmap(JobDefinition jobDefinition, string filePath, int size, double scale = 1.0, Color? background = null)
        {
            // White when no background is given; the bitmap and file stream are disposed in
            // reverse order of creation.
            using (var bitmap = Render(jobDefinition, size, scale, background ?? Colors.White))
            using (var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                bitmap.Encode(fileStream, SKEncodedImageFormat.Png, 100);
        }

        public Image RenderAsImage(JobDefinition jobDefinition, int size, double scale = 1.0, Color? background = null)
        {
            var bitmapImage = new BitmapImage();
            using (var bitmap = Render(jobDefinition, size, scale, background ?? Colors.White))
            using (var memoryStream = new MemoryStream())
            {
                bitmap.Encode(memoryStream, SKEncodedImageFormat.Png, 100);
                memoryStream.Position = 0;
                // CacheOption OnLoad makes EndInit read all the bytes at once, so the memory
                // stream can be disposed when the using block ends.
                bitmapImage.BeginInit();
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.StreamSource = memoryStream;
                bitmapImage.EndInit();
            }
            // Freezing makes the image read-only and usable from threads other than the one that
            // made it.
            bitmapImage.Freeze();
            // Width and Height are set to size, so the control shows the picture at its pixel edge
            // length in device-independent units.
            return new Image { Source = bitmapImage, Width = size, Height = size };
        }

        /// <summary>
        /// Dry-runs the job and draws the contours and fillings of every vector graphic it
        /// processes, once per iteration, in its pen's colour, and the processed picture of every
        /// bitmap graphic (and of a path's bitmap command) over its extent, onto a square of size
        /// pixels that shows the job's workspace (times scale) around its offset.
        /// </summary>
        private SKBitmap Render(JobDefinition jobDefinition, int size, double scale, Color background)
        {
            var bitmap = new SKBitmap(size, size);
            using var canvas = new SKCanvas(bitmap);
            canvas.Clear(new SKColor(background.R, background.G, background.B, background.A));

            // Pixels per job unit: the larger workspace side fills the square, times scale, and
            // the 1e-9 floor avoids a division by zero. A 100 by 50 workspace at size 500 and
            // scale 1 gives 5 pixels per unit.
            var pixelsPerUnit = size / Math.Max(Math.Max(jobDefinition.Workspace.x, jobDefinition.Workspace.y), 1e-9) * scale;
            var center = jobDefinition.WorkspaceOffset;
            // Keyed by element and iteration tag, so an element is drawn once per iteration; the
            // lock around it allows handler calls from several threads.
            var processed = new HashSet<(JobElementHolder, string)>();

            // Statistics are off since only geometry is needed; Wait returns after the run has
            // finished, so the bitmap holds every drawing when it is returned.
            DryRunAsync(jobDefinition, false, null, (sender, e) =>
            {
                var jobElementHolder = e.JobElement?.JobElementHolder;
                // Only the content stage (AfterProcessing shares its value with ContentDone) of
                // vector or bitmap graphics draws; any other event returns at once.
                if (e.WaitType != WaitType.AfterProcessing || !(jobElementHolder?.JobElement is BaseMarkableVectorGraphic || jobElementHolder?.JobElement is BaseMarkableBitmapGraphic)) return;
                lock (processed)
                {
                    if (!processed.Add((jobElementHolder, e.JobElement.IterationTag))) return;
                    var markableJobElement = (BaseMarkableJobElement)jobElementHolder.JobElement;
                    // Process, holder and element transforms are multiplied in that order, so the
                    // element's own matrix acts first on a point.
                    var modelMatrix = e.ProcessMarkableConfiguration.ModelMatrix * jobElementHolder.MarkableConfiguration.ModelMatrix * markableJobElement.MarkableConfiguration.ModelMatrix;
                    var penSet = jobElementHolder.ResolvePenSet(jobDefinition.PenSet);
                    SKPoint ToPixel(dvec3 point)
                    {
                        var p = (modelMatrix * new dvec4(point, 1)).xyz;
                        // Job units become pixels around the workspace offset at the square's
                        // centre, with y flipped because pixel rows grow downward. At size 500, 5
                        // pixels per unit and offset (0, 0), the point (10, 20) lands at (300,
                        // 150).
                        return new SKPoint((float)(size / 2.0 + (p.x - center.x) * pixelsPerUnit), (float)(size / 2.0 - (p.y - center.y) * pixelsPerUnit));
                    }

                    // A picture covers corner to corner + extent (element units, lower left first);
                    // its top row lies at the top, as the executors mark it.
                    void DrawPicture(SKBitmap picture, dvec3 corner, dvec3 extent)
                    {
                        // Three mapped corners fix an affine map from the picture's grid: each
                        // column steps from top-left toward top-right, each row toward
                        // bottom-left, so rotation and mirroring from the model matrix carry over.
                        var (topLeft, topRight, bottomLeft) = (ToPixel(corner + new dvec3(0, extent.y, 0)), ToPixel(corner + extent), ToPixel(corner));
                        // Save and Restore put the canvas matrix back before the next path or
                        // picture is drawn.
                        canvas.Save();
                        canvas.SetMatrix(new SKMatrix((topRight.X - topLeft.X) / picture.Width, (bottomLeft.X - topLeft.X) / picture.Height, topLeft.X,
                                                      (topRight.Y - topLeft.Y) / picture.Width, (bottomLeft.Y - topLeft.Y) / picture.Height, topLeft.Y, 0, 0, 1));
                        canvas.DrawBitmap(picture, 0, 0);
                        canvas.Restore();
                    }

                    if (markableJobElement is BaseMarkableBitmapGraphic bitmapGraphic)
                    {
                        var picture = bitmapGraphic.GetProcessedBitmap(modelMatrix)?.Bitmap;
                        // The picture is centred on the element's origin, spanning from minus half
                        // its Size to plus half.
                        if (picture != null) DrawPicture(picture, new dvec3(-bitmapGraphic.Size / 2, 0), new dvec3(bitmapGraphic.Size, 0));
                        return;
                    }

                    var vectorGraphic = (BaseMarkableVectorGraphic)markableJobElement;
                    var engine = vectorGraphic.VectorGraphicEngine;
                    // Outline layers come first, then the fillings, so fillings are drawn over
                    // contours; both are stroked, never filled.
                    foreach (var layer in engine.Layers.Concat(engine.GetAllFillings(null, 1)))
                    foreach (var path in layer.Paths)
                    {
                        // The nearest pen wins: the path's own, else the layer's, else the
                        // graphic's; a pen without a colour is drawn black.
                        var penNumber = path.PenNumber ?? layer.PenNumber ?? vectorGraphic.PenNumber;
                        var penColor = penSet.GetPenOrDefault(penNumber).Color ?? Colors.Black;
                        using var skPath = new SKPath();
                        // Each path starts at its location; its commands then extend the same
                        // SKPath in pixel coordinates.
                        skPath.MoveTo(ToPixel(path.Location));
                        foreach (var command in path.Commands)
                        {
                            // A bitmap command draws its picture at once, so it lies under the
                            // path it belongs to, which is stroked after the loop.
                            if (command is SetBitmapMetafileCommand { Bitmap: not null } setBitmap) DrawPicture(setBitmap.Bitmap, setBitmap.Position, setBitmap.Size);
                            // Pen changes, laser-off and bitmap commands add no geometry to the
                            // outline, so they are skipped.
                            if (command is SetPenMetafileCommand || command is LaserOffMetafileCommand || command is SetBitmapMetafileCommand) continue;
                            // The wrapper gets an identity matrix, so points are transformed only
                            // once, by the model matrix inside ToPixel.
                            _metafileCommandWrapperFactory(command, ToPixel).AddToPath(skPath, dmat4.Identity, dvec2.Ones, 0, null);
                        }
                        // The pen colour's alpha is dropped, so strokes are opaque, and they stay
                        // one pixel wide at any scale.
                        using var paint = new SKPaint { Color = new SKColor(penColor.R, penColor.G, penColor.B), Style = SKPaintStyle.Stroke, StrokeWidth = 1, IsAntialias = true };
                        canvas.DrawPath(skPath, paint);
                    }
                }
            }).Wait();

            // The caller owns the bitmap; both callers here dispose it after encoding.
            return bitmap;
        }

        #endregion
    }
}
