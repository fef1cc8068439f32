/*
 * Builds a marking job with a hatched polygon and a hatched circle, gives each an execution
 * sequence that uses different pens for outline and filling, and saves the job to the temp folder.
 * Pen speeds are set first so that the two sequences' pen choices differ. All job work happens
 * inside the using block, before the API object is disposed.
 */
using GlmSharp;
using OBNELIN.Marker;
using System;
using OBNELIN.MarkerPlugin.JobElements;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.Filling;
using OBNELIN.Marker.Profile.Model;

namespace Sequences
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("\n\nSequences sample\n----------------\n\n");

            using (MarkerAPI ma = new MarkerAPI())
            {
                var jobManager = ma.JobManager;
                var testJob = jobManager.CreateNewJob("Sequences");
                var penSet = testJob.PenSet;
                {
                    // Pen 2 runs ten times faster than pen 3 (2 against 0.2). Because the two
                    // sequences swap their outline and filling pens, the slow part is the outline
                    // on the polygon and the filling on the circle.
                    penSet.PenMap[2].MarkSpeed = 2;
                    penSet.PenMap[3].MarkSpeed = 0.2;
                }

                var polygonJobElement = new MarkablePolygon();
                polygonJobElement.MoveTo(new dvec3(-25000, 25000, 0));
                polygonJobElement.AddFilling(new HatchFillingProfile { Pitch = 5000 });
                polygonJobElement.Executions = 3;

                var sqe1 = new ExecutionSequence
                {
                    Executions = 3,
                    FillingPenNumber = 2,
                    OutlinePenNumber = 3,
                };
                ((BaseVectorGraphicElement)polygonJobElement.VectorGraphicEngine).ExecutionSequences.Add(sqe1);

                // Set alternate marking
                polygonJobElement.MarkerProfile.MarkingMode = MarkingMode.LinearOutlineAndFilling;
                polygonJobElement.MarkerProfile.IsAlternate = true;

                var circleJobElement = new MarkableCircle();
                circleJobElement.MoveTo(new dvec3(30000, -30000, 0));
                circleJobElement.AddFilling(new HatchFillingProfile { Pitch = 5000 });

                // Insert at index 0 puts this sequence ahead of any already in the circle's list,
                // whereas the polygon's sequence is appended.
                var sqe2 = new ExecutionSequence
                {
                    Executions = 3,
                    FillingPenNumber = 3,
                    OutlinePenNumber = 2
                };

                ((BaseVectorGraphicElement)circleJobElement.VectorGraphicEngine).ExecutionSequences.Insert(0, sqe2);

                circleJobElement.MarkerProfile.MarkingMode = MarkingMode.LinearOutlineAndFilling;
                circleJobElement.MarkerProfile.IterationLevel = IterationLevel.Item;

                testJob.AddJobElement(polygonJobElement);
                testJob.AddJobElement(circleJobElement);

                // If TEMP is undefined, ExpandEnvironmentVariables returns "%temp%" unchanged, and
                // the save path becomes relative.
                var tempDir = Environment.ExpandEnvironmentVariables("%temp%");
                jobManager.SaveJob(testJob, tempDir + @"\Sequences.rg");
            }
        }
    }
}
