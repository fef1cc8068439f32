/*
 * Exposes a job element's 2D POIs and computes its execution statistics from a marking mode,
 * optional pens, a transformation and an optional start position.
 */
using System.Collections.Generic;
using GlmSharp;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Profile.Model;
using JobElementStatistics = OBNELIN.Marker.Common.JobElementStatistics;

namespace OBNELIN.Marker.JobElement
{
	public interface IRenderableJobElement
	{
		HashSet<dvec2> POIs { get; }

		JobElementStatistics GetExecutionStats(MarkingMode mode,
											   PenSet? pens,
											   dmat4 transformation,
											   dvec3? startPosition);
	}
}
