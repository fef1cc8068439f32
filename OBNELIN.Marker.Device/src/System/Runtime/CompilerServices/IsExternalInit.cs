#if NETSTANDARD2_0 || NETFRAMEWORK
    namespace System.Runtime.CompilerServices
{
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    class IsExternalInit { }

}
#endif
