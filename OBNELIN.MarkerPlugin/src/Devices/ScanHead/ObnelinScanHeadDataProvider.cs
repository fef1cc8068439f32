/*
 * Builds a lookup from article number to model name, tuning presets and a swap flag by reading
 * three embedded resources once at construction, then answers queries from it, with
 * GetTuningPresets and GetModel falling back to the base provider for unknown numbers.
 * LoadDataFile reads the swap list first, then the label table, then the scan head table. That
 * order matters because each scan head row needs the swap set and CreateTuningPreset needs the
 * label map. Every id, stored or queried, passes through ConvertArticleNumber so keys compare the
 * same way.
 */
namespace OBNELIN.MarkerPlugin.Devices.ScanHead
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Reflection;
    using System.Text.RegularExpressions;

    using OBNELIN.Marker.Device.ScanHead;

    public class ObnelinScanHeadDataProvider : BaseScanHeadDataProvider
    {
        /// <summary>
        /// Keyed by converted article number and filled only in LoadDataFile; the first row seen
        /// for a number is the one kept.
        /// </summary>
        private readonly Dictionary<string, ComponentInfo> _tuningPresetsMap;

        /// <summary>
        /// Maps a tuning label from column 3 of the label table to its text in the current UI
        /// language; CreateTuningPreset reads it to set preset descriptions.
        /// </summary>
        private Dictionary<string, string> _tuningLabelMap;

        public ObnelinScanHeadDataProvider()
        {
            _tuningPresetsMap = new Dictionary<string, ComponentInfo>();
            _tuningLabelMap = new Dictionary<string, string>();
            // Loading is eager, so a malformed resource row throws from the constructor rather
            // than at query time.
            LoadDataFile();
        }

        private void LoadDataFile()
        {
            // Article numbers listed one per line in the text resource; a scan head row whose
            // article number appears here gets NeedSwappedValue set. Lines are added as read, so
            // matching is exact.
            var switchPositionArticleNumbers = new HashSet<string>();
            using (var stream =
                Assembly.GetExecutingAssembly()
                        .GetManifestResourceStream("OBNELIN.MarkerPlugin.Resources.SS-III-ArticleNumbers.txt"))
            {
                // A missing resource gives a null stream and is skipped, leaving the set empty so
                // no article number is marked as swapped.
                if (stream != null)
                {
                    TextReader reader = new StreamReader(stream);
                    while (true)
                    {
                        var line = reader.ReadLine();
                        if (line == null)
                        {
                            break;
                        }

                        switchPositionArticleNumbers.Add(ConvertArticleNumber(line));
                    }
                }
            }

            var lines = new List<string>();

            //Load Labels
            _tuningLabelMap = new Dictionary<string, string>();

            using (var stream =
                Assembly.GetExecutingAssembly()
                        .GetManifestResourceStream("OBNELIN.MarkerPlugin.Resources.TuningLabelDescriptions.csv"))
            {
                if (stream != null)
                {
                    TextReader reader = new StreamReader(stream);
                    while (true)
                    {
                        var line = reader.ReadLine();
                        if (line == null)
                        {
                            break;
                        }

                        lines.Add(line);
                    }
                }
            }

            // After all double quotes are removed, each row is split on semicolons, dropping
            // whitespace around them; column 3 is the key and columns 1 and 2 hold the texts. A
            // row with fewer than four fields makes indexing throw, and a repeated key makes Add
            // throw.
            foreach (var line in lines)
            {
                var parts = Regex.Split(line.Replace("\"", string.Empty), "\\s*;\\s*");
                var name = parts[3];

                // Rows with an empty or whitespace key add nothing.
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                var curLanguage = CultureInfo.CurrentUICulture;
                // For example, a UI culture of de-DE gives the language name de and picks column
                // 1, while en-US or fr-FR picks column 2.
                var columnIndex = string.Equals(curLanguage.TwoLetterISOLanguageName, "DE", StringComparison.OrdinalIgnoreCase) ? 1 : 2;
                _tuningLabelMap.Add(name, parts[columnIndex]);
            }

            // The label map must be complete before this table is parsed, because
            // CreateTuningPreset looks up each preset's label in it.
            lines = new List<string>();

            using (var stream =
                Assembly.GetExecutingAssembly()
                        .GetManifestResourceStream("OBNELIN.MarkerPlugin.Resources.ObnelinScanHeadInfo.csv"))
            {
                if (stream != null)
                {
                    TextReader reader = new StreamReader(stream);
                    while (true)
                    {
                        var line = reader.ReadLine();
                        if (line == null)
                        {
                            break;
                        }

                        lines.Add(line);
                    }
                }
            }

            foreach (var line in lines)
            {
                // Comma-separated with quotes stripped, and a row needs at least twelve fields.
                // The columns are article number, model and default tuning index, then three
                // description/value pairs, then the three labels.
                var parts = Regex.Split(line.Replace("\"", string.Empty), "\\s*,\\s*");
                #region Parsing csv file to fill a TuningPreset
                var articleNumber = parts[0];
                var model = parts[1];
                var defaultTuningIndexVarText = parts[2];
                var firstTuningDescription = parts[3];
                var firstTuningValue = parts[4];
                var secondTuningDescription = parts[5];
                var secondTuningValue = parts[6];
                var thirdTuningDescription = parts[7];
                var thirdTuningValue = parts[8];
                var firstTuningLabel = parts[9];
                var secondTuningLabel = parts[10];
                var thirdTuningLabel = parts[11];

                var componentInfo = new ComponentInfo
                    {
                        Model = model,
                        NeedSwappedValue = switchPositionArticleNumbers.Contains(articleNumber)
                    };

                // A non-numeric default index leaves DefaultTuningIndex at 0.
                if (int.TryParse(defaultTuningIndexVarText, out var tuningIndex))
                {
                    componentInfo.DefaultTuningIndex = tuningIndex;
                }

                // A slot becomes a preset only if its value parses as an integer above zero. The
                // storage number is fixed by column position, so if the first value is 0, the
                // second preset sits at list index 0 but keeps StorageNumber 1.
                if (int.TryParse(firstTuningValue, out var index) && index > 0)
                {
                    var tuningPreset = CreateTuningPreset(
                                                          0,
                                                          firstTuningLabel,
                                                          firstTuningDescription,
                                                          index);
                    componentInfo.TuningPresets.Add(tuningPreset);
                }

                if (int.TryParse(secondTuningValue, out var stepIndex) && stepIndex > 0)
                {
                    var tuningPreset = CreateTuningPreset(
                                                          1,
                                                          secondTuningLabel,
                                                          secondTuningDescription,
                                                          stepIndex);
                    componentInfo.TuningPresets.Add(tuningPreset);
                }


                if (int.TryParse(thirdTuningValue, out var stepResponseIndex) && stepResponseIndex > 0)
                {
                    var tuningPreset = CreateTuningPreset(
                                                          2,
                                                          thirdTuningLabel,
                                                          thirdTuningDescription,
                                                          stepResponseIndex);
                    componentInfo.TuningPresets.Add(tuningPreset);
                }
                #endregion
                // A repeated article number is parsed again but discarded, so the earliest row in
                // the file wins.
                if (!_tuningPresetsMap.ContainsKey(articleNumber))
                    _tuningPresetsMap.Add(articleNumber, componentInfo);
            }
        }

#region Parsing csv file to fill a TuningPreset
        /// <summary>
        /// Derives both axis parameters from one value according to the description, compared
        /// case-insensitively. For a value of 100: tracking error or lag gives tracking error 100
        /// and acceleration time 200, accel time gives acceleration time 100 and tracking error 50,
        /// and step response time gives tracking error 50 and acceleration time 100. Any other
        /// description leaves the AxisParameter as constructed. A label missing from the label map
        /// gets an empty description.
        /// </summary>
        private TuningPreset CreateTuningPreset(int storageNumber, string name, string tuningDescription, int tuningValue)
        {

            var description = _tuningLabelMap.ContainsKey(name) ? _tuningLabelMap[name] : string.Empty;
            var tuningPreset = new TuningPreset
                {
                    StorageNumber = storageNumber,
                    Name = name,
                    Description = description,
                    AxisParameter = new AxisParameter()
                };

            if (string.Equals(tuningDescription, "tracking error", StringComparison.InvariantCultureIgnoreCase)
                || string.Equals(tuningDescription, "lag", StringComparison.InvariantCultureIgnoreCase))
            {
                tuningPreset.AxisParameter.TrackingError = tuningValue;
                tuningPreset.AxisParameter.AccelerationTime = 2 * tuningValue;
            }
            else if (string.Equals(tuningDescription, "accel time", StringComparison.InvariantCultureIgnoreCase))
            {
                tuningPreset.AxisParameter.AccelerationTime = tuningValue;
                tuningPreset.AxisParameter.TrackingError = 0.5 * tuningValue;
            }
            else if (string.Equals(tuningDescription, "step response time", StringComparison.InvariantCultureIgnoreCase))
            {
                tuningPreset.AxisParameter.TrackingError = tuningValue / 2.0;
                tuningPreset.AxisParameter.AccelerationTime = tuningValue / 1.0;
            }
            return tuningPreset;
        }
#endregion
        /// <summary>
        /// Returns the cached list itself, not a copy, so changes a caller makes persist for later
        /// calls with the same id; unknown ids go to the base implementation.
        /// </summary>
        public override IList<TuningPreset> GetTuningPresets(string id)
        {
            var articleNumber = ConvertArticleNumber(id);
            return _tuningPresetsMap.ContainsKey(articleNumber)
                       ? _tuningPresetsMap[articleNumber].TuningPresets
                       : base.GetTuningPresets(articleNumber);
        }

        /// <summary>
        /// Same lookup and base fallback as GetTuningPresets, returning the model name read from
        /// column 1.
        /// </summary>
        public override string GetModel(string id)
        {
            var articleNumber = ConvertArticleNumber(id);
            return _tuningPresetsMap.ContainsKey(articleNumber) ? _tuningPresetsMap[articleNumber].Model : base.GetModel(articleNumber);
        }

        /// <summary>
        /// Unlike the other lookups, this has no base fallback: an unknown article number returns
        /// false.
        /// </summary>
        public bool NeedSwappedValue(string id)
        {
            var articleNumber = ConvertArticleNumber(id);
            return _tuningPresetsMap.ContainsKey(articleNumber) && _tuningPresetsMap[articleNumber].NeedSwappedValue;
        }

        /// <summary>
        /// Returns id unchanged; because the stored keys and every lookup both pass through it, any
        /// normalisation added here applies to both sides alike.
        /// </summary>
        private string ConvertArticleNumber(string id)
        {
            return id;
        }

        /// <summary>
        /// Per-article-number record built from one scan head row; TuningPresets holds zero to
        /// three presets in column order.
        /// </summary>
        private class ComponentInfo
        {
            public string Model { get; set; }

            /// <summary>
            /// Parsed from column 2; stays 0 when that field is not an integer.
            /// </summary>
            public int DefaultTuningIndex { get; set; }

            public IList<TuningPreset> TuningPresets { get; }

            public bool NeedSwappedValue { get; set; }

            public ComponentInfo()
            {
                TuningPresets = new List<TuningPreset>();
            }

            public override string ToString()
            {
                return string.Format(
                                     "{0}, {1}, {2}, {3}",
                                     Model,
                                     NeedSwappedValue,
                                     DefaultTuningIndex,
                                     TuningPresets.Count);
            }
        }
    }
}
