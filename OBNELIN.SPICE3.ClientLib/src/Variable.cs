/*
 * Hashes a name to a 32-bit value using FNV-1a over its ASCII bytes.
 */
using System.Text;

using OBNELIN.SPICE3.Utils.Hash;

using NLog;

namespace OBNELIN.SPICE3.ClientLib
{
    internal static class Variable
    {
        /// <summary>
        /// The seed is the standard 32-bit FNV offset basis. Non-ASCII characters encode as '?', so
        /// names that differ only in those characters hash alike.
        /// </summary>
        internal static uint GetHash(string name) => Fnv1a.Hash(Encoding.ASCII.GetBytes(name), 2166136261u);
    }
}
