/*
 * List states 0 to 3, each with alias names; NotExisting (0) is the default.
 */
namespace OBNELIN.SPICE3
{
    public enum ListStatus
    {
        NotExisting = 0, NotPresent = NotExisting,
        Idle = 1, Ready = Idle, SPICE_LIST_Idle = Idle,
        InExecutionQueue = 2, Pending = InExecutionQueue,
        Processing = 3, Active = Processing,
    }
}
