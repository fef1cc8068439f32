using System;
using System.Linq;

namespace OBNELIN.SPICE3
{
    /// <summary>
    /// Exception is thrown, if marker signals are not emitted by the Scanner in time, or if communication with the Scanner can not be established.
    /// </summary>
    public class ScannerCommunicationException : Exception
    {
        /// <summary>
        /// Axes for the faulty axis.
        /// </summary>
        public SPICE3.Axes Axes
        {
            get
            {
                // Returns None when no axes were ever stored, rather than failing on a missing
                // key.
                if (!this.Data.Contains("Axes"))
                    return SPICE3.Axes.None;

                return (SPICE3.Axes)(int)this.Data["Axes"];
            }
            set
            {
                // Data.Add throws if "Axes" is already present, so this setter can succeed only
                // once per instance.
                this.Data.Add("Axes", (int)value);
            }
        }

        /// <summary>
        /// Creates a new instance of the ScannerCommunicationException.
        /// </summary>
        public ScannerCommunicationException()
        {
        }

        /// <summary>
        /// Creates a new instance of the ScannerCommunicationException with a specified error message.
        /// </summary>
        /// <param name="message">The error message that explains the reason for the exception.</param>
        public ScannerCommunicationException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Creates a new instance of the ScannerCommunicationException with a specified error message and a reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="message">The error message that explains the reason for the exception.</param>
        /// <param name="innerException">
        /// The exception that is the cause of the current exception, or a null reference (Nothing in Visual Basic)
        /// if no inner exception is specified.  
        /// </param>
        public ScannerCommunicationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
