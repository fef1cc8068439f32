/*
 * Exposes a text graphic's string and its font information.
 */
using OBNELIN.Marker.VectorGraphicElement;

namespace OBNELIN.Marker.JobElement
{
	public interface IMarkableTextVectorGraphic
	{
		string Text { get; set; }
		FontInformation FontInformation { get; set; }
	}
}
