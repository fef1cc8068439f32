using System;
using System.Collections.Generic;

namespace OBNELIN.Marker.Common.TextGenerator
{
    /// <summary>The current date and time, written with a .NET date format.</summary>
    public class DateTextGenerator : BaseTextGenerator
    {
        /// <summary>
        /// Preset formats by display name. "DateNotSpecified" has no format: the user types one.
        /// </summary>
        public static Dictionary<string, string> DateStrings { get; } = new Dictionary<string, string>
        {
            { "DateNotSpecified", string.Empty },
            { "Date and time", "yyyy'-'MM'-'dd HH':'mm':'ss" },
            { "Date", "yyyy'-'MM'-'dd" },
            { "Time", "HH':'mm':'ss" },
        };

        public string Format { get; set; } = "yyyy'-'MM'-'dd HH':'mm':'ss";

        protected override string DoGetNextValue(bool peek, bool preUpdate, Guid? simulationID)
            => DateTime.Now.ToString(Format);

        public override TextGeneratorType Type => TextGeneratorType.Date;
    }
}
