namespace OBNELIN.SPICE3
{
    /// <summary>
    /// Number of grid layers of a correction axis: a value n gives 2^n + 1 layers, L1 (-1) a
    /// single layer. C_n is the same count under another name.
    /// </summary>
    public enum LAYERS
    {
        L1 = -1, C_1 = L1,
        L2 = 0, C_2 = L2,
        L3 = 1, C_3 = L3,
        L5 = 2, C_5 = L5,
        L9 = 3, C_9 = L9,
        L17 = 4, C_17 = L17,
        L33 = 5, C_33 = L33,
        L65 = 6, C_65 = L65,
        L129 = 7, C_129 = L129,
        L257 = 8, C_257 = L257,
        L_65536 = 16,
    }
}
