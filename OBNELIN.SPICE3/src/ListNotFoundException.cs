/*
 * List error for a list that cannot be found. The inner-exception-only constructor passes a
 * default message through to ListException's message-and-inner constructor.
 */
namespace OBNELIN.SPICE3 {
    public class ListNotFoundException : ListException {
        private const string _defaultMessage = "List could not be found.";
        public ListNotFoundException() { }
        public ListNotFoundException(System.Exception innerException) : base(_defaultMessage, innerException) { }
        public ListNotFoundException(string message) : base(message) { }
        public ListNotFoundException(string message, System.Exception innerException) : base(message, innerException) { }
    }
}
