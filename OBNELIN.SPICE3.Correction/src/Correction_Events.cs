using System.Runtime.InteropServices;

namespace OBNELIN.SPICE3.Correction
{
    /// <summary>
    /// The COM source interface of CorrectionFileLib. CorrectionFileLib raises no events, so it
    /// declares none.
    /// </summary>
    [Guid("AF251E3D-3F84-4C7B-9DB8-A3E2169FC0F4")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Correction_Events
    {
    }
}
