using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;

namespace OBNELIN.SPICE3 {
	/// <summary>
	/// Event status and exclusions.
	/// </summary>
	[DataContract]
	public class EventStatus {
		/// <summary>
		/// Gets or sets the event enable flag.
		/// </summary>
		[DataMember]
		public bool EnableGlobally;
		/// <summary>
		/// Gets or sets the event exclusions.
		/// </summary>
		[DataMember]
		public HashSet<int> Exclusions;

		/// <summary>
		/// Constructor.
		/// </summary>
		public EventStatus() {
			// New settings enable the event globally with no exclusions.
			EnableGlobally = true;
			Exclusions = new HashSet<int>();
		}

        /// <inheritdoc/>
        public override string ToString() {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("{{ EnableGlobally={0}, Exclusions={{ ", EnableGlobally);
            // Exclusions can be null after deserialization if the member is absent, so it is
            // guarded here.
            if (Exclusions != null) {
                foreach (int i in Exclusions) {
                    sb.AppendFormat("{0} ", i);
                }
            }
            sb.Append("} }");
            return sb.ToString();
        }
    }

	/// <summary>
	/// Event config container class.
	/// </summary>
	[DataContract]
	public class EventConfig : ConfigBase {
		/// <summary>
		/// Current format version.
		/// </summary>
		private const int CurrentConfigVersion = 1;
		/// <summary>
		/// Gets or sets event settings.
		/// </summary>
		[DataMember]
		public Dictionary<EventType, EventStatus> EventSettings { get; private set; }

		/// <summary>
		/// Constructor.
		/// </summary>
		public EventConfig() : base(CurrentConfigVersion) {
			init();
		}

		/// <summary>
		/// Callback on deserializing.
		/// </summary>
		/// <param name="context">Streaming context.</param>
		[OnDeserializing]
		private void SetValuesOnDeserializing(StreamingContext context) {
			// DataContract deserialization skips constructors, so init runs here to give every
			// EventType a default entry before stored members are applied.
			init();
		}

		protected override void init() {
			EventSettings = new Dictionary<EventType, EventStatus>();
			// Every enum value gets an entry, so lookups by any defined EventType do not miss on a
			// fresh config.
			foreach (EventType val in Enum.GetValues(typeof(EventType))) {
				EventSettings.Add(val, new EventStatus());
			}
		}
	}

	/// <summary>
	/// Exception thrown when a command execution goes wrong.
	/// </summary>
	public class ExecutionException : Exception {
		/// <summary>
		/// Generic description.
		/// </summary>
		private const string _defaultMessage = "Error occurred during command execution.";

		/// <summary>
		/// Default constructor.
		/// </summary>
		public ExecutionException()
			: this(_defaultMessage) {
		}
		/// <summary>
		/// Constructor with inner exception.
		/// </summary>
		/// <param name="innerException">Inner exception</param>
		public ExecutionException(Exception innerException)
			: this(_defaultMessage, innerException) {
		}
		/// <summary>
		/// Constructor with description.
		/// </summary>
		/// <param name="message">Exception message.</param>
		public ExecutionException(string message)
			: base(message) {
		}
		/// <summary>
		/// Constructor with inner exception and description.
		/// </summary>
		/// <param name="innerException">Inner exception</param>
		/// <param name="message">Exception message.</param>
		public ExecutionException(string message, Exception innerException)
			: base(message, innerException) {
		}
	} // class ExecutionException

	/// <summary>
	/// Exception thrown when a serious and unrecoverable error occurred.
	/// </summary>
	public class FatalException : ExecutionException {
		/// <summary>
		/// Generic description.
		/// </summary>
		private const string _defaultMessage = "Fatal error occurred during command execution.";

		/// <summary>
		/// Gets the exception error
		/// </summary>
		public FatalExceptionError Error {
			get {
				// Only the constructors that take an error store it; without an entry the error
				// reads as Unknown.
				if (!Data.Contains("Error")) {
					return FatalExceptionError.Unknown;
				}
				return (FatalExceptionError)Data["Error"];
			}
		}

		/// <summary>
		/// Default constructor.
		/// </summary>
		public FatalException()
			: this(_defaultMessage) {
		}
		/// <summary>
		/// Constructor with inner exception.
		/// </summary>
		/// <param name="innerException">Inner exception.</param>
		public FatalException(Exception innerException)
			: this(_defaultMessage, innerException) {
		}
		/// <summary>
		/// Constructor with description.
		/// </summary>
		/// <param name="message">Exception message.</param>
		public FatalException(string message)
			: this(message, FatalExceptionError.Unknown) {
		}
		/// <summary>
		/// Constructor with inner exception.
		/// </summary>
		/// <param name="message">Exception message.</param>
		/// <param name="innerException">Inner exception.</param>
		public FatalException(string message, Exception innerException)
			: this(message, innerException, FatalExceptionError.Unknown) {
		}
		/// <summary>
		/// Constructor with all the arguments.
		/// </summary>
		/// <param name="message">Exception message.</param>
		/// <param name="innerException">Inner exception.</param>
		/// <param name="error">Error type.</param>
		public FatalException(string message, Exception innerException, FatalExceptionError error)
			: base(message, innerException) {
			// Stored as int in Data and cast back to the enum in Error.
			Data["Error"] = (int)error;
		}
		/// <summary>
		/// Constructor with description and error type.
		/// </summary>
		/// <param name="message">Exception message.</param>
		/// <param name="error">Error type.</param>
		public FatalException(string message, FatalExceptionError error)
			: base(message) {
			Data["Error"] = (int)error;
		}
	} // class FatalException

	/// <summary>
	/// Exception thrown when a serious monitoring error occurred.
	/// </summary>
	public class ScannerMonitoringException : FatalException {
		/// <summary>
		/// Generic description.
		/// </summary>
		private const string _defaultMessage = "Scanner monitoring error occurred during command execution.";

		/// <summary>
		/// Gets the axes where the error occurred
		/// </summary>
		public Axes[] Head {
			// Missing entries read as Axes.None; the array always has two slots, head0 then head1.
			get { return new[] { Data.Contains("head0") ? (Axes)Data["head0"] : Axes.None, Data.Contains("head1") ? (Axes)Data["head1"] : Axes.None }; }
		}

		/// <summary>
		/// Default constructor.
		/// </summary>
		public ScannerMonitoringException()
			: this(_defaultMessage) {
		}
		/// <summary>
		/// Constructor with inner exception.
		/// </summary>
		/// <param name="innerException">Inner exception.</param>
		public ScannerMonitoringException(Exception innerException)
			: this(_defaultMessage, innerException) {
		}
		/// <summary>
		/// Constructor with inner exception.
		/// </summary>
		/// <param name="message">Exception message.</param>
		/// <param name="innerException">Inner exception.</param>
		public ScannerMonitoringException(string message, Exception innerException)
			: this(message, innerException, Axes.None, Axes.None) {
		}
		/// <summary>
		/// Constructor with all the arguments.
		/// </summary>
		/// <param name="message">Exception message.</param>
		/// <param name="innerException">Inner exception.</param>
		/// <param name="head0">Error axes.</param>
		/// <param name="head1">Error axes.</param>
		public ScannerMonitoringException(string message, Exception innerException, Axes head0, Axes head1)
			: base(message, innerException, FatalExceptionError.ScannerError) {
			// Stored as int, matching the cast performed in Head.
			Data["head0"] = (int)head0;
			Data["head1"] = (int)head1;
		}
		/// <summary>
		/// Constructor with description.
		/// </summary>
		/// <param name="message">Exception message.</param>
		public ScannerMonitoringException(string message)
			: this(message, Axes.None, Axes.None) {
		}
		/// <summary>
		/// Constructor with description and errored axes.
		/// </summary>
		/// <param name="message">Exception message.</param>
		/// <param name="head0">Error axes.</param>
		/// <param name="head1">Error axes.</param>
		public ScannerMonitoringException(string message, Axes head0, Axes head1)
			: base(message, FatalExceptionError.ScannerError) {
			Data["head0"] = (int)head0;
			Data["head1"] = (int)head1;
		}
	}

	/// <summary>
	/// Exception thrown when a wait command has timeout.
	/// </summary>
	public class WaitTimeoutException : ExecutionException {
		/// <summary>
		/// Generic description
		/// </summary>
		private const string _defaultMessage = "Timeout occurred while executing wait command.";

		/// <summary>
		/// Default constructor.
		/// </summary>
		public WaitTimeoutException()
			: this(_defaultMessage) {
		}
		/// <summary>
		/// Constructor with description.
		/// </summary>
		/// <param name="message">Exception message.</param>
		public WaitTimeoutException(string message)
			: base(message) {
		}
		/// <summary>
		/// Constructor with inner exception.
		/// </summary>
		/// <param name="innerException">Inner exception.</param>
		public WaitTimeoutException(Exception innerException)
			: this(_defaultMessage, innerException) {
		}
		/// <summary>
		/// Constructor with inner exception and description.
		/// </summary>
		/// <param name="message">Exception message.</param>
		/// <param name="innerException">Inner exception.</param>
		public WaitTimeoutException(string message, Exception innerException)
			: base(message, innerException) {
		}
	} // class WaitTimeoutException

	/// <summary>
	/// Exception thrown when execution is aborted.
	/// </summary>
	public class AbortedException : ExecutionException {
		/// <summary>
		/// Generic description
		/// </summary>
		private const string _defaultMessage = "Execution has been aborted.";

		/// <summary>
		/// Default constructor.
		/// </summary>
		public AbortedException()
			: this(_defaultMessage) {
		}
		/// <summary>
		/// Constructor with inner exception.
		/// </summary>
		/// <param name="innerException">Inner exception</param>
		public AbortedException(Exception innerException)
			: this(_defaultMessage, innerException) {
		}
		/// <summary>
		/// Constructor with description.
		/// </summary>
		/// <param name="message">Exception message.</param>
		public AbortedException(string message)
			: base(message) {
		}
		/// <summary>
		/// Constructor with all the arguments.
		/// </summary>
		/// <param name="message">Exception message.</param>
		/// <param name="innerException">Inner exception</param>
		public AbortedException(string message, Exception innerException)
			: base(message, innerException) {
		}
	}

	/// <summary>
	/// Exception thrown when an axis is out of the soft zone at execution time.
	/// </summary>
	public class OutOfFieldException : ExecutionException {
		/// <summary>
		/// Generic description
		/// </summary>
		private const string _defaultMessage = "At least one of the axes was out of the allowed field during execution.";

		/// <summary>
		/// Gets the axes that caused the error
		/// </summary>
		public Axes[] Head {
			// Always returns two slots, head0 then head1; missing entries read as Axes.None.
			get { return new[] { Data.Contains("head0") ? (Axes)Data["head0"] : Axes.None, Data.Contains("head1") ? (Axes)Data["head1"] : Axes.None }; }
		}


		/// <summary>
		/// Default constructor.
		/// </summary>
		public OutOfFieldException()
			: this(Axes.None, Axes.None, _defaultMessage) {
		}
		/// <summary>
		/// Constructor with all the arguments.
		/// </summary>
		/// <param name="head0">Error axes.</param>
		/// <param name="head1">Error axes.</param>
		public OutOfFieldException(Axes head0, Axes head1)
			: this(head0, head1, _defaultMessage) {
		}
		/// <summary>
		/// Constructor with description.
		/// </summary>
		/// <param name="message">Exception message.</param>
		public OutOfFieldException(string message)
			: this(Axes.None, Axes.None, message) {
		}
		/// <summary>
		/// Constructor with all the arguments.
		/// </summary>
		/// <param name="head0">Error axes.</param>
		/// <param name="head1">Error axes.</param>
		/// <param name="innerException">Inner exception</param>
		public OutOfFieldException(Axes head0, Axes head1, Exception innerException)
			: this(head0, head1, _defaultMessage, innerException) {
		}
		/// <summary>
		/// Constructor with inner exception.
		/// </summary>
		/// <param name="innerException">Inner exception</param>
		public OutOfFieldException(Exception innerException)
			: this(Axes.None, Axes.None, _defaultMessage, innerException) {
		}
		/// <summary>
		/// Constructor with description and inner exception.
		/// </summary>
		/// <param name="message">Exception message.</param>
		/// <param name="innerException">Inner exception</param>
		public OutOfFieldException(string message, Exception innerException)
			: this(Axes.None, Axes.None, message, innerException) {
		}
		/// <summary>
		/// Constructor with all the arguments.
		/// </summary>
		/// <param name="head0">Error axes.</param>
		/// <param name="head1">Error axes.</param>
		/// <param name="message">Exception message.</param>
		public OutOfFieldException(Axes head0, Axes head1, string message)
			: base(message) {
			// Every constructor chains here or to the next one, so both head entries are always
			// present.
			Data["head0"] = (int)head0;
			Data["head1"] = (int)head1;
		}
		/// <summary>
		/// Constructor with all the arguments.
		/// </summary>
		/// <param name="head0">Error axes.</param>
		/// <param name="head1">Error axes.</param>
		/// <param name="message">Exception message.</param>
		/// <param name="innerException">Inner exception</param>
		public OutOfFieldException(Axes head0, Axes head1, string message, Exception innerException)
			: base(message, innerException) {
			Data["head0"] = (int)head0;
			Data["head1"] = (int)head1;
		}
	} // class OutOfFieldException

	/// <summary>
	/// Exception thrown when a power overflow has occurred.
	/// </summary>
	public class PowerOverflowException : ExecutionException {
		/// <summary>
		/// Generic description
		/// </summary>
		private const string _defaultMessage = "Power overflow occurred during execution.";

		/// <summary>
		/// Default constructor.
		/// </summary>
		public PowerOverflowException()
			: this(_defaultMessage) {
		}
		/// <summary>
		/// Constructor with description.
		/// </summary>
		/// <param name="message">Exception message.</param>
		public PowerOverflowException(string message)
			: base(message) {
		}
		/// <summary>
		/// Constructor with inner exception.
		/// </summary>
		/// <param name="innerException">Inner exception</param>
		public PowerOverflowException(Exception innerException)
			: this(_defaultMessage, innerException) {
		}
		/// <summary>
		/// Constructor with description and inner exception.
		/// </summary>
		/// <param name="message">Exception message.</param>
		/// <param name="innerException">Inner exception</param>
		public PowerOverflowException(string message, Exception innerException)
			: base(message, innerException) {
		}
	}

	/// <summary>
	/// Exception thrown when a bad response has been received on serial port.
	/// </summary>
	public class BadResponseException : ExecutionException {
		/// <summary>
		/// Generic description
		/// </summary>
		private const string _defaultMessage = "Bad response received on serial port.";

		/// <summary>
		/// Default constructor.
		/// </summary>
		public BadResponseException()
			: this(_defaultMessage) {
		}
		/// <summary>
		/// Constructor with description.
		/// </summary>
		/// <param name="message">Exception message.</param>
		public BadResponseException(string message)
			: base(message) {
		}
		/// <summary>
		/// Constructor with inner exception.
		/// </summary>
		/// <param name="innerException">Inner exception</param>
		public BadResponseException(Exception innerException)
			: this(_defaultMessage, innerException) {
		}
		/// <summary>
		/// Constructor with description and inner exception.
		/// </summary>
		/// <param name="message">Exception message.</param>
		/// <param name="innerException">Inner exception</param>
		public BadResponseException(string message, Exception innerException)
			: base(message, innerException) {
		}
	}
}
