using System.Text;
using OBNELIN.SPICE3.Utils.Hash;

namespace OBNELIN.SPICE3
{
    internal static class Variable
    {
        /// <summary>
        /// Generate a hash code for a given variable name.
        /// </summary>
        /// <param name="name">Must be compatible to the hash code produced by the firmware</param>
        internal static uint GetHash(string name)
        {
            // Non-ASCII characters become '?' in the bytes, so names differing only there hash
            // equal.
            return Fnv1a.Hash(Encoding.ASCII.GetBytes(name));
        }
    }
}
