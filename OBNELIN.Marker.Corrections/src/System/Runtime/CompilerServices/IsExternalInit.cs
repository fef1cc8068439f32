/*
 * Declares the marker type that C# init-only setters and records need on target frameworks that do
 * not provide it.
 */
using System.ComponentModel;

namespace System.Runtime.CompilerServices
{
    [EditorBrowsable( EditorBrowsableState.Never )]
    internal class IsExternalInit
    {
    }
}
