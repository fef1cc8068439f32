using System;
using GlmSharp;
using OBNELIN.Marker;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.JobElement;
using OBNELIN.MarkerPlugin.JobElements;

namespace MarkableDrillSample {
	/// <summary>
	/// Job sample for MarkableDrill. Drills dots following a sine curve and
	/// adds a 10 x 10 matrix copy holding a drill element.
	/// </summary>
	class Program {
		/// <summary>
		/// Program entry point, generates the job.
		/// </summary>
		static void Main(string[] args) {
			Console.WriteLine("\n\nMarkableDrillSample\n--------------------\n\n");

			JobDefinition job;

			// Disposing the MarkerAPI ends the session, so the job must be saved inside this
			// block.
			using (var markerAPI = new MarkerAPI()) {
				// Create new job.
				job = markerAPI.JobManager.CreateNewJob("drill job");

				// Create drill element for a line.
				var drill = new MarkableDrill();
				for (int i = 0; i < 100; i++) {
					// x steps 1000 per point, so 100 points span 0 to 99000; i/99 runs 0..1,
					// giving one full sine period with y between -30000 and 30000, ending back at
					// 0.
					drill.Points.Add(new dvec3(i * 1000, Math.Sin(i * Math.PI / 99 * 2) * 30000, 0));
				}
				job.AddJobElement(drill);

				// Create matrix copy job element.
				var matrixCopy = new MatrixCopy {
					Dimensions = new ivec3(10, 10, 1),
					Pitches = new dvec3(1000, 1000, 0)
				};

				// Put a new drill element in that container.
				var drill2 = new MarkableDrill();
				// drill2 has no points added, so the matrix copy repeats an empty drill element 10
				// x 10 times at 1000 pitch.
				matrixCopy.AddJobElement(drill2);

				// Add the container to the job.
				job.AddJobElement(matrixCopy);

				// Save the job to a file.
				markerAPI.JobManager.SaveJob(job, "drills.rg");
			} // Clean up
		}
	}
}
