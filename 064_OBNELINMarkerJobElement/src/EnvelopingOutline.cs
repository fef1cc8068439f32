namespace OBNELIN.Marker.JobElement
{
	/// <summary>
	/// The shape kinds available for an enveloping outline, from box down to a single point.
	/// </summary>
	public enum EnvelopingOutline
	{
		Box,
		Circle,
		Line,
		Point
	}
}
