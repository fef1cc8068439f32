/*
 * Fulfils IObjectCloner by handing deep and shallow copies to static ObjectEx methods.
 */
using System.Collections.Generic;

namespace OBNELIN.Shared.DeepCloner
{
    public class EpExObjectCloner : IObjectCloner
    {
        public T DeepCopy<T>(T sourceObject)
        {
            // Passes no dictionary, cast so the null has ObjectEx's Dictionary<object, object>
            // parameter type.
            return ObjectEx.DeepCopy(sourceObject, (Dictionary<object, object>)null);
        }

        public T ShallowCopy<T>(T sourceObject)
        {
            return ObjectEx.ShallowCopy(sourceObject);
        }
    }
}
