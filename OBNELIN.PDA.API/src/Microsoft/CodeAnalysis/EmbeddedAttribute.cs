/*
 * Empty internal marker attribute; without an AttributeUsage, it may decorate any target.
 */
namespace Microsoft.CodeAnalysis
{
    internal sealed class EmbeddedAttribute : System.Attribute
    {
        public EmbeddedAttribute()
        {
        }
    }
}
