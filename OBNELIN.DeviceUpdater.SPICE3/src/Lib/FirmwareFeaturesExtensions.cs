/*
 * Lists the individual FirmwareFeatures flags and looks up text for them. AllFlags caches every
 * enum value except None. EnumerateFlags splits a combined value into the cached flags it
 * contains. Description and Explanation return per-flag text from dictionaries built once at type
 * initialization, and return null for any value without an entry.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace OBNELIN.DeviceUpdater.SPICE3.Lib
{
    internal static class FirmwareFeaturesExtensions
    {
        /// <summary>
        /// Static initializers run in textual order, so this must stay above Descriptions, which is
        /// built from it.
        /// </summary>
        public static IReadOnlyList<FirmwareFeatures> AllFlags { get; } =
            Enum.GetValues(typeof(FirmwareFeatures))
                .Cast<FirmwareFeatures>()
                .Where(f => f != FirmwareFeatures.None)
                .ToArray();

        public static IEnumerable<FirmwareFeatures> EnumerateFlags(
            this FirmwareFeatures flags)
        {
            // Yields flags in AllFlags order. A defined member with several bits is yielded
            // whenever all of its bits are set, and None as input yields nothing.
            foreach (var f in AllFlags)
            {
                if (flags.HasFlag(f))
                {
                    yield return f;
                }
            }
        }

        #region Static Data

        //Setup Static readonly data.
        //Cache all the SPICE3 specific flags.
        private static readonly IReadOnlyDictionary<FirmwareFeatures, string> Descriptions =
        AllFlags.ToDictionary(f => f, f =>
            (typeof(FirmwareFeatures)
            .GetField(f.ToString())
            .GetCustomAttributes(typeof(DescriptionAttribute), false)
            .FirstOrDefault() as DescriptionAttribute)
            ?.Description);

        /// <summary>
        /// Returns the DescriptionAttribute text read by reflection from the enum field of the same
        /// name. The result is null for None, for combined values and for fields without the
        /// attribute.
        /// </summary>
        public static string Description(this FirmwareFeatures feature)
        {
            if (!Descriptions.TryGetValue(feature, out string description))
            { return null; }
            return description;
        }

        /// <summary>
        /// Only the PCIe timing flag has an entry, so Explanation returns null for every other
        /// value.
        /// </summary>
        private static readonly IReadOnlyDictionary<FirmwareFeatures, string> Explanations =
            new Dictionary<FirmwareFeatures, string>()
            {
            [FirmwareFeatures.PCIeTimingSP301123]= "When downgrading the firmware to an earlier API version, please use " +
            "a compatible firmware revision (available for download from www.obnelin.example): 1.38 onwards, 1.37.2, 1.36.2, 1.35.4, " +
            "1.34.5 or their later revisions. For 1.33 or earlier, please contact OBNELIN GmbH."
            };

        public static string Explanation(this FirmwareFeatures feature)
        {
            if (!Explanations.TryGetValue(feature, out string expl))
            { return null; }
            return expl;
        }
        #endregion
    }
}
