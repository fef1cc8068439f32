/*
 * Supplies internal copies of the nullable and ref-safety metadata attributes that the C# compiler
 * recognizes by their full names.
 */
#pragma warning disable 8981

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Event | AttributeTargets.Field
        | AttributeTargets.GenericParameter | AttributeTargets.Parameter
        | AttributeTargets.Property | AttributeTargets.ReturnValue,
        AllowMultiple=false, Inherited=false)]
    internal sealed class NullableAttribute : Attribute
    {
        /// <summary>
        /// One byte per type in the annotated signature; the single-byte constructor wraps its
        /// value into a one-element array.
        /// </summary>
        public readonly byte[] NullableFlags;

        public NullableAttribute(byte s) => NullableFlags = new byte[] { s };
        public NullableAttribute(byte[] s) => NullableFlags = s;
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Struct | AttributeTargets.Delegate | AttributeTargets.Interface,
            AllowMultiple=false, Inherited=false)]
    internal sealed class NullableContextAttribute : Attribute
    {
        public readonly byte Flag;
        public NullableContextAttribute(byte s) => Flag = s;
    }

    [AttributeUsage(AttributeTargets.Module,AllowMultiple=false, Inherited=false)]
    internal sealed class RefSafetyRulesAttribute : Attribute
    {
        /// <summary>
        /// Ref safety rules version for the module, set only through the constructor.
        /// </summary>
        public readonly int Version;
        public RefSafetyRulesAttribute(int s) => Version = s;
    }
}
