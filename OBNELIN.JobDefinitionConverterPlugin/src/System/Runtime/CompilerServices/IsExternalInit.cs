using System.ComponentModel;

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Not used by .NET, used by the C#, enables the init-accessor and record types
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    class IsExternalInit { }
}
