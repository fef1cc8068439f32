/*
 * Declares Prism pub/sub events: one carrying a set of job item view models, two carrying a single
 * holder view model, and one carrying an optional pair of custom element data and a flag.
 */
using System.Collections.Generic;
using Prism.Events;
using OBNELIN.Marker.GUI.Renderer2D.Views;

namespace OBNELIN.Marker.GUI.Renderer2D.Events
{
    public class VectorGraphicElementListSelectedItemChangedEvent : PubSubEvent<ISet<BaseJobItemViewModel>>
    {
    }

    public class JobElementVisibilityChangedEvent : PubSubEvent<JobElementHolderViewModel>
    {
    }

    public class JobElementLockedChangedEvent : PubSubEvent<JobElementHolderViewModel>
    {
    }

    public class ShowRegionOfInterests : PubSubEvent<(System.Collections.Generic.IEnumerable<JobElement.CustomJobElementData>, bool)?>
    {
    }
}
