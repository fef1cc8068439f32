/*
 * Bundles what the validators need for one job element: its holder, the element cast to
 * BaseMarkableJobElement, the markable configuration, a tag and an optional tile item.
 */
using OBNELIN.Marker.JobElement;

namespace OBNELIN.Marker.Job.Validation
{
    internal class JobElementHolderAndProcessData
    {
        public JobElementHolder Jeh { get; }
        public BaseMarkableJobElement MarkableJobElement { get; }
        public MarkableConfiguration Mc { get; }
        public string Tag { get; }
        public bool IsFakeMotfJobElement { get; }
        public TileItem TileItem { get; }

        public JobElementHolderAndProcessData(JobElementHolder jeh, MarkableConfiguration mc, string tag, TileItem tileItem)
        {
            Jeh = jeh;
            MarkableJobElement = (BaseMarkableJobElement)jeh.JobElement;
            Mc = mc;
            Tag = tag;
            // Set when the tag's first character is not '0'; an empty tag throws here.
            IsFakeMotfJobElement = tag[0] != '0';
            TileItem = tileItem;
        }
    }
}
