/*
 * A PropertyMask subclass that adds no members of its own.
 */
using OBNELIN.Marker.Common;

namespace OBNELIN.Marker.JobElement
{
    public class MarkableJobElementMask : PropertyMask
    {
       
    }
}
