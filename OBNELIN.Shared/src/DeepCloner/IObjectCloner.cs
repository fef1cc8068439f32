/*
 * Declares a generic contract for making deep or shallow copies of an object.
 */
namespace OBNELIN.Shared.DeepCloner
{
    public interface IObjectCloner
    {
        T DeepCopy<T>(T sourceObject);
        T ShallowCopy<T>(T sourceObject);
    }
}
