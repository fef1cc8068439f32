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

        public PenSet DefaultPenSet { get; } = CreateDefaultPenSet();

        [JsonIgnore]
        public IReadOnlyList<PenSet> PenSets => _penSets;

        public int ActivePenSetIndex { get; set; }

        public void AddPenSet(PenSet penSet) => _penSets.Add(penSet);

        public void ClearPenSet() => _penSets.Clear();

        /// <summary>
        /// The default pen (pen 0) holds every value, and pens 1 to 7 take theirs from it.
        /// </summary>
        private static PenSet CreateDefaultPenSet()
        {
            var penSet = new PenSet();
            penSet.CopyToDefaultPen(new MarkerPen().InitializeDefault());
            for (var penNumber = 1; penNumber <= 7; penNumber++) penSet.AddPen(penNumber, new MarkerPen());
            return penSet;
        }
    }
}
