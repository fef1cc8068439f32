/*
 * Exposes auto test and result image saving switches, along with the variation parameters and
 * properties of an image processing view.
 */
using System.Collections.Generic;

namespace OBNELIN.Marker.JobElement.ImageProcessing
{
	public interface IImageProcessingView
	{
		bool IsAutoTest { get; set; }
		bool IsSaveResultImageEnabled { get; set; }
		IList<VariationParameter> GetVariationParameters();
		IEnumerable<KeyValuePair<string, string>> GetVariationProperties();
	}
}
