using System.Collections.Generic;
using Newtonsoft.Json;
using OBNELIN.Marker.Common;

namespace OBNELIN.Marker.Configuration
{
    /// <summary>
    /// The default pen set and the further pen sets of one level, and the index of the active one
    /// </summary>
    public class PenSetsConfiguration
    {
        [JsonProperty("PenSets")]
        private readonly List<PenSet> _penSets = new List<PenSet>();

        public PenSet DefaultPenSet { get; } = new PenSet();

        [JsonIgnore]
        public IReadOnlyList<PenSet> PenSets => _penSets;

        public int ActivePenSetIndex { get; set; }

        public void AddPenSet(PenSet penSet) => _penSets.Add(penSet);

        public void ClearPenSet() => _penSets.Clear();
    }
}
