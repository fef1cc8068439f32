/*
 * Holds fixed texts, including the success message, that the SPICE3 updater places in
 * CompletedEventArgs.ErrorMessage when raising Completed.
 */
namespace OBNELIN.DeviceUpdater.SPICE3
{
    internal class StandardMessages
    {
        public const string Success = "Update completed successfully.";
        public const string Error_UserCancel = "Canceled by user.";
        public const string Error_UserCancelDuringUpdate = "Canceled by user. Update may still be running";
        public const string Error_UpdateFailed = "Update failed";
        public const string Error_LoginFailed = "Login failed.";
    }
}
