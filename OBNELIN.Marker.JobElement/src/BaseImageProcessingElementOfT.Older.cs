/*
 * Adds an abstract Execute returning T for typed processing results.
 */
namespace OBNELIN.Marker.JobElement
{
    public abstract class BaseImageProcessingElement<T> : BaseImageProcessingElement
    {
        protected internal abstract T Execute();
    }
}
