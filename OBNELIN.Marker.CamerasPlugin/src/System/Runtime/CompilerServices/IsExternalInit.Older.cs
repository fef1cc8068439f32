#nullable enable
using System.ComponentModel;

// ReSharper disable once CheckNamespace
namespace System.Runtime.CompilerServices;

/// <summary>
/// WORKAROUND: C# 9 allows the use of init properties and records by defining an IsExternalInit class
/// in the System.Runtime.CompilerServices namespace. However, that's too late for the precompiled
/// class libraries available in .NET Core <= 3.1. So, we work around this by just defining that type.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
internal class IsExternalInit
{
}
