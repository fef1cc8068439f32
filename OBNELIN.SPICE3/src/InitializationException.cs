using System;

namespace OBNELIN.SPICE3 {
	/// <summary>
	/// Exception thrown when a serious error occurred during initialization.
	/// </summary>
	public class InitializationException : Exception {
		/// <summary>
		/// Generic description.
		/// </summary>
		private const string _defaultMessage = "Error occurred during initialization.";

		/// <summary>
		/// Default constructor.
		/// </summary>
		public InitializationException()
			: this(_defaultMessage) {
		}
		/// <summary>
		/// Constructor with inner exception.
		/// </summary>
		/// <param name="innerException">Inner exception</param>
		public InitializationException(Exception innerException)
			: this(_defaultMessage, innerException) {
		}
		/// <summary>
		/// Constructor with description.
		/// </summary>
		/// <param name="message">Exception message.</param>
		public InitializationException(string message)
			: base(message) {
		}
		/// <summary>
		/// Constructor with inner exception and description.
		/// </summary>
		/// <param name="message">Exception message.</param>
		/// <param name="innerException">Inner exception</param>
		public InitializationException(string message, Exception innerException)
			: base(message, innerException) {
		}
	}
}
