/*
 * Holds one card's stand-alone state: an enabled flag, the last config name, a dirty flag and a
 * map of named timestamps, with CopyFrom pulling values from another instance.
 */
using System.Collections.Generic;

namespace OBNELIN.Shared
{
    public class StandAloneCardSettings
    {
        public bool IsEnabled { get; set; }

        public string LastUsedConfigName { get; set; }

        /// <summary>
        /// Returns this instance so the copy can be chained onto construction; a null source throws
        /// on the first property read.
        /// </summary>
        public StandAloneCardSettings CopyFrom(StandAloneCardSettings source)
        {
            IsEnabled = source.IsEnabled;
            IsDirty = source.IsDirty;
            LastUsedConfigName = source.LastUsedConfigName;
            TimeStamps.AddRange(source.TimeStamps);
            return this;
        }

        /// <summary>
        /// directly accessed by Card Controller
        /// </summary>
        public bool IsDirty { get; set; } = true;

        /// <summary>
        /// directly accessed by Card Controller
        /// </summary>
        public IDictionary<string, System.DateTime> TimeStamps { get; } = new Dictionary<string, System.DateTime>();
    }
}
