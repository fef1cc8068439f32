namespace OBNELIN.Marker.JobElement
{
	/// <summary>
	/// The order in which elements are processed: top down or bottom up.
	/// </summary>
	public enum ProcessingOrder
	{
		TopDown,
		BottomUp
	}
}
