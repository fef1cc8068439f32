/*
 * Declaring this type lets the compiler accept init accessors and records on older target
 * frameworks.
 */
using System.ComponentModel;

namespace System.Runtime.CompilerServices
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal class IsExternalInit
    {
    }
}
