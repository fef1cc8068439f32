namespace OBNELIN.SPICE3.Utils.Hash
{
    /// <summary>
    /// 32-bit FNV-1a hash. Passing the previous result as hash continues the hash over more data.
    /// </summary>
    public static class Fnv1a
    {
        public const uint OffsetBasis = 2166136261u;
        public const uint Prime = 16777619u;

        public static uint Hash(byte[] data, uint hash = OffsetBasis)
        {
            foreach (byte b in data)
            {
                hash ^= b;
                hash *= Prime;
            }
            return hash;
        }
    }
}
