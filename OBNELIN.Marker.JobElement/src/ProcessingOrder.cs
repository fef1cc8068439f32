namespace OBNELIN.Marker.JobElement
{
	/// <summary>
	/// The order in which elements are processed: top down or bottom up. Several spellings name
	/// one order; layer by layer is the default, top down.
	/// </summary>
	public enum ProcessingOrder
	{
		TopDown,
		TopToBottom = TopDown,
		LayerByLayer = TopDown,
		BottomUp,
		BottomToTop = BottomUp
	}
}
