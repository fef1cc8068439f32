/*
 * Exception for an operation that needs a connection. The inner-exception-only constructor
 * supplies a default message; the parameterless one keeps the System.Exception default.
 */
namespace OBNELIN.SPICE3 {
    public class NotConnectedException : System.Exception {
        private const string _defaultMessage = "Not connected.";
        public NotConnectedException() { }
        public NotConnectedException(System.Exception innerException) : base(_defaultMessage, innerException) { }
        public NotConnectedException(string message) : base(message) { }
        public NotConnectedException(string message, System.Exception innerException) : base(message, innerException) { }
    }
}
