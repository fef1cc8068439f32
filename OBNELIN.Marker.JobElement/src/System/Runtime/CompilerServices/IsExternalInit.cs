/*
 * Declaring this type lets C# init-only setters and records compile on target frameworks that lack
 * it.
 */
using System.ComponentModel;

namespace System.Runtime.CompilerServices
{
	[EditorBrowsable(EditorBrowsableState.Never)]
	internal class IsExternalInit
	{
	}
}
