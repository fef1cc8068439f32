/*
 * Lets a using block run an action on exit.
 */
namespace OBNELIN.Marker.CamerasPlugin
{
    /// <summary>
    /// Runs the given action once, when disposed.
    /// </summary>
    internal sealed class DelegateDisposable : IDisposable
    {
        private Action _onDispose;

        public DelegateDisposable(Action onDispose)
        {
            _onDispose = onDispose;
        }

        public void Dispose()
        {
            var onDispose = _onDispose;
            // Cleared before invoking, so a repeat Dispose, even from inside the action, finds
            // null and does nothing.
            _onDispose = null;
            onDispose?.Invoke();
        }
    }
}
