using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using GlmSharp;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.Job.Executor;
using OBNELIN.Marker.Job.Executor.JobElementExecutor;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Plugin.GUI;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;

namespace OBNELIN.MarkerPlugin.Exporters
{
    /// <summary>
    /// Base of the export-only job converters. The dry run hands over every vector graphic after
    /// processing with the process matrix of its pass, followed by its holder's and its own; its
    /// contours and fillings are flattened to polylines in mm (the job's µm times 1E-03, as the
    /// CAD export scales them), in the colours of their pens, on the job's workspace, and the
    /// subclass writes them.
    /// </summary>
    public abstract class BaseExportJobDefinitionConverter : BaseJobDefinitionConverter
    {
        private const double MillimetersPerUnit = 1E-03;

        protected BaseExportJobDefinitionConverter()
        {
            NeedsDryRun = true;
            // Below the job formats, so an export format is never the default converter.
            SerializationVersion = 0;
        }

        protected abstract void Write(ExportDrawing drawing, Stream targetStream);

        public override LoadJobDefinitionResult Deserialize(Stream sourceStream) =>
            throw new NotSupportedException($"{SerializationLabel} files can be written, not read.");

        // An export has no settings view.
        protected override Control DoShowUI(string id) => null;

        protected override void DoShowUICallback(PluginSettingsView settingsView)
        {
        }

        /// <summary>
        /// Without a dry run the vector graphics are written as they stand, with the matrices of
        /// their holders.
        /// </summary>
        public override void Serialize(JobDefinition jobDefinition, Stream targetStream)
        {
            var drawing = CreateDrawing(jobDefinition);
            void AddAll(IEnumerable<JobElementHolder> jobElementHolders)
            {
                foreach (var jobElementHolder in jobElementHolders)
                {
                    if (jobElementHolder.JobElement is BaseMarkableVectorGraphic)
                        Add(jobDefinition, jobElementHolder, jobElementHolder.CalculateResultingModelMatrix(), drawing);
                    AddAll(jobElementHolder.Children);
                }
            }

            AddAll(jobDefinition.JobElements);
            Write(drawing, targetStream);
        }

        /// <summary>
        /// Each vector graphic is taken once per iteration (copies and loops give several).
        /// </summary>
        public override void Serialize(JobDefinition jobDefinition, Stream targetStream, Action<EventHandler<ProcessingStageFinishedEventArgs>> dryRunner)
        {
            if (dryRunner == null)
            {
                Serialize(jobDefinition, targetStream);
                return;
            }

            var drawing = CreateDrawing(jobDefinition);
            var processed = new HashSet<(JobElementHolder, string)>();
            dryRunner((sender, e) =>
            {
                var jobElementHolder = e.JobElement?.JobElementHolder;
                if (e.WaitType != WaitType.AfterProcessing || !(jobElementHolder?.JobElement is BaseMarkableVectorGraphic)) return;
                lock (processed)
                    if (processed.Add((jobElementHolder, e.JobElement.IterationTag)))
                        Add(jobDefinition, jobElementHolder, e.ProcessMarkableConfiguration.ModelMatrix * jobElementHolder.MarkableConfiguration.ModelMatrix *
                                                             ((BaseMarkableVectorGraphic)jobElementHolder.JobElement).MarkableConfiguration.ModelMatrix, drawing);
            });
            Write(drawing, targetStream);
        }

        private static ExportDrawing CreateDrawing(JobDefinition jobDefinition)
        {
            var size = jobDefinition.Workspace * MillimetersPerUnit;
            var center = jobDefinition.WorkspaceOffset * MillimetersPerUnit;
            return new ExportDrawing(center.x - size.x / 2, center.y - size.y / 2, size.x, size.y);
        }

        /// <summary>
        /// A pen command changes the pen for the rest of its path; a jump (laser off) ends a
        /// polyline; a laser-on point becomes a polyline of length zero.
        /// </summary>
        private static void Add(JobDefinition jobDefinition, JobElementHolder jobElementHolder, dmat4 modelMatrix, ExportDrawing drawing)
        {
            var vectorGraphic = (BaseMarkableVectorGraphic)jobElementHolder.JobElement;
            var penSet = jobElementHolder.ResolvePenSet(jobDefinition.PenSet);
            var engine = vectorGraphic.VectorGraphicEngine;
            (double X, double Y) ToMillimeters(dvec3 point)
            {
                var p = (modelMatrix * new dvec4(point, 1)).xyz * MillimetersPerUnit;
                return (p.x, p.y);
            }

            foreach (var layer in engine.Layers.Concat(engine.GetAllFillings(null, 1)))
            foreach (var path in layer.Paths)
            {
                var penNumber = path.PenNumber ?? layer.PenNumber ?? vectorGraphic.PenNumber;
                ExportPolyline polyline = null;
                foreach (var command in path.Commands)
                {
                    if (command is SetPenMetafileCommand setPen) penNumber = setPen.PenNumber;
                    if (command is SetPenMetafileCommand || command is LaserOffMetafileCommand)
                    {
                        polyline = null;
                        continue;
                    }

                    var points = command is LaserOnMetafileCommand ? new[] { command.SegmentEndPointPair.Item1 }
                        : (command as BasePolyLineMetafileCommand)?.Points ?? command.CreatePolyline()?.Points;
                    if (points == null) continue;
                    if (polyline == null)
                    {
                        var color = penSet.GetPenOrDefault(penNumber).Color ?? Colors.Black;
                        polyline = new ExportPolyline(penNumber, color.R, color.G, color.B);
                        polyline.Points.Add(ToMillimeters(command.SegmentEndPointPair.Item1));
                        drawing.Polylines.Add(polyline);
                    }

                    foreach (var point in points) polyline.Points.Add(ToMillimeters(point));
                }
            }
        }
    }
}
