/*
 * Describes a numeric parameter at a model path, with current and base values, a delta, a try
 * count, a unit and a display format.
 */
namespace OBNELIN.Marker.JobElement.ImageProcessing
{
	public interface IVariationParameter
	{
		string ModelPath { get; set; }
		string PropertyTitle { get; }
		double CurrentValue { get; set; }
		double BaseValue { get; }
		double Delta { get; }
		int TryCount { get; }
		double Unit { get; }
		string FormatString { get; }
	}
}
