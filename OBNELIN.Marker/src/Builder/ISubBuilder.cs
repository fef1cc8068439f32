using Unity;

namespace OBNELIN.Marker.Builder
{
    /// <summary>
    /// A part of the composition root that registers its own types in the container.
    /// </summary>
    internal interface ISubBuilder
    {
        void Build(IUnityContainer unityContainer);
    }
}
