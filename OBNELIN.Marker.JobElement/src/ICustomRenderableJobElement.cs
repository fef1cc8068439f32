using System.Collections.Generic;

namespace OBNELIN.Marker.JobElement;

/// <summary>
/// Implemented by job elements that need custom working methods.
/// </summary>
public interface ICustomRenderableJobElement
{
	/// <summary>
	/// Generates the areas of interest to be rendered by the associated IExecutor.
	/// </summary>
	/// <param name="processingHolder">Processing context.</param>
	/// <param name="markableConfiguration">Parameters for the custom rendering.</param>
	/// <returns>The AOIs needed for custom rendering.</returns>
	IEnumerable<CustomJobElementData> GetAOIs(ProcessingHolder processingHolder,
											  MarkableConfiguration markableConfiguration);
}
