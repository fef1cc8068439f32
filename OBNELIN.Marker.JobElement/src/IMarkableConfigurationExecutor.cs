/*
 * Executes a markable configuration on a job element holder and returns a bool, and also exposes
 * its bounding box and model matrix.
 */
using GlmSharp;
using OBNELIN.Marker.VectorGraphicElement;

namespace OBNELIN.Marker.JobElement
{
	public interface IMarkableConfigurationExecutor
	{
		dmat4 ModelMatrix { get; }

		Cuboid GetBoundingBox(MarkableConfiguration markableConfiguration);

		bool Execute(JobElementHolder jobElementHolder, MarkableConfiguration markableConfiguration);
	}
}
