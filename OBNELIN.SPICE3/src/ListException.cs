/*
 * Base exception for list errors. The inner-exception-only constructor supplies a default message,
 * while the parameterless one keeps the System.Exception default.
 */
namespace OBNELIN.SPICE3 {
    public class ListException : System.Exception {
        private const string _defaultMessage = "List error.";
        public ListException() { }
        public ListException(System.Exception innerException) : base(_defaultMessage, innerException) { }
        public ListException(string message) : base(message) { }
        public ListException(string message, System.Exception innerException) : base(message, innerException) { }
    }
}
