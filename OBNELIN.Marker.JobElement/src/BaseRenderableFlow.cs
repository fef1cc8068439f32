using System;
using OBNELIN.Marker.VectorGraphicElement;

namespace OBNELIN.Marker.JobElement
{
    /// <summary>
    /// A loop flow whose content the executor builds into a list of its own; its children are
    /// measured with their own configuration.
    /// </summary>
    public abstract class BaseRenderableFlow : BaseLoopFlow
    {
        /// <summary>
        /// Called by the executor once the flow's content is built and its bounding box (null
        /// when no child gave one) is stored; the base does nothing.
        /// </summary>
        public virtual void PostRebuild(ProcessingHolder parentProcessingHolder, ProcessingHolder processingHolder, Cuboid boundingBox)
        {
        }
    }
}
