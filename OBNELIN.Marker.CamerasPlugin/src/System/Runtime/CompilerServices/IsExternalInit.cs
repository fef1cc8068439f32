/*
 * Supplies the marker type C# requires before init-only setters and records compile.
 */
using System.ComponentModel;

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Hidden from editor completion lists.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal class IsExternalInit
    {
    }
}
