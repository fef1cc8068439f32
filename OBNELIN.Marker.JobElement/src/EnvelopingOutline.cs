namespace OBNELIN.Marker.JobElement
{
	/// <summary>
	/// The shape kinds available for an enveloping outline, from box down to a single point,
	/// the filled hull of the content, or none. Several spellings name one kind.
	/// </summary>
	public enum EnvelopingOutline
	{
		Box,
		BoundingBox = Box,
		BOUNDING_BOX = Box,
		Circle,
		Ellipse = Circle,
		Line,
		LINE = Line,
		Point,
		FilledHull,
		None
	}
}
