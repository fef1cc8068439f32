namespace OBNELIN.SPICE3
{
    /// <summary>
    /// Values must equal the calibration file header codes, so renumbering breaks reading existing
    /// files.
    /// </summary>
    public enum ScanHeadFormat
    {
        [System.Obsolete("Please use XY2_Single3D")]
        XY2_100 = 0,
        /// <summary>
        /// Shares 0 with obsolete XY2_100, so ToString on 0 may return either name.
        /// </summary>
        XY2_Single3D = 0,
        XY2_Dual3D = 8,

        SL2_Single3D = 1,
        SL2_Single3DX = 33,
        SL2_Single3DA = 17,

        SL2_Single4DF = 69,
        SL2_Single4DFX = 101,
        SL2_Single4DFA = 85,

        SL2_Single4D = 65,

        SL2_Dual2D = 9,

        RL3_Single3D = 2,
        RL3_Single3DX = 34,
        RL3_Single3DA = 18,
        RL3_Single3DXA = 50,

        RL3_Single4DF = 70,
        RL3_Single4DFX = 102,
        RL3_Single4DFA = 86,
        RL3_Single4DFXA = 118,

        RL3_Single4D = 66,
        RL3_Single4DX = 98,
        RL3_Single4DA = 82,
        RL3_Single4DXA = 114,

        RL3_Dual3D = 10,

        /// <summary>
        /// The axis bits: 16 (A, auxiliary) and 32 (X, extended) add an axis each, 64 (4D) the
        /// fifth.
        /// </summary>
        Auxiliary = 16,
        Extended = 32,
        ACMask1 = Auxiliary,
        ACMask2 = Extended,
        ACMask4 = 64,

        ProjectiveCorrection_FClass = SL2_Single4DFX,
        ProjectiveCorrection_FClass2 = RL3_Single4DX,
        // Single head formats of the three head protocols, as 067 names them.
        Magnification_170 = XY2_Single3D,
        Magnification_170_TEL = SL2_Single3D,
        Magnification_320_DMS = RL3_Single3D,

        // The card's head format codes, as the driver reads and writes them.
        F2 = 256,
        F2A = 257,
        F2D = 258,
        F3 = 259,
        F3A = 260,
        F3B = 261,
        F3D = 262,
        F3G = 263,
        F3J = 264,
        F3P = 265,
        F4 = 266,
        F4A = 267,
        F4D = 268,
        F4G = 269,
        F4J = 270,
        F4P = 271,
        F4X = 272,
        F4D_2 = 273,
        F4G_2 = 274,
        F4J_2 = 275,
        F4P_2 = 276,
        F4X_2 = 277,
        F5 = 278
    }
}
