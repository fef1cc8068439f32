/*
 * Contract for start-up and clean-up work on an I/O port with board config.
 */
namespace OBNELIN.SPICE3.RTB.AdapterBoardExtensions;

interface IAdapterBoardExtension
{
    void Init(IOPort port, AdapterBoardConfig config);
    void Cleanup(IOPort port, AdapterBoardConfig config);
}
