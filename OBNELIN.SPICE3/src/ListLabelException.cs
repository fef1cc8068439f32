/*
 * List error for an invalid label. The inner-exception-only constructor passes a default message
 * through to ListException's message-and-inner constructor.
 */
namespace OBNELIN.SPICE3 {
    public class ListLabelException : ListException {
        private const string _defaultMessage = "Invalid Label in List.";
        public ListLabelException() { }
        public ListLabelException(System.Exception innerException) : base(_defaultMessage, innerException) { }
        public ListLabelException(string message) : base(message) { }
        public ListLabelException(string message, System.Exception innerException) : base(message, innerException) { }
    }
}
