using System.Collections.Generic;
using System.Linq;
using GlmSharp;

namespace OBNELIN.Marker.Configuration
{
    /// <summary>
    /// One workspace: its scan heads, how their fields combine, the workspace area and the job
    /// settings that go with it. Offsets and sizes are in micrometres.
    /// </summary>
    public class WorkspaceConfiguration
    {
        /// <summary>
        /// Version of the saved form; files without it are converted when read
        /// </summary>
        public int Version => 3;

        public string Name { get; set; }

        public bool IsDefault { get; set; }

        public MultiHeadMode MultiHeadMode { get; set; }

        public HomePositionMode HomePositionMode { get; set; }

        public MarkOntheFlySettings MotfSettings { get; private set; } = new MarkOntheFlySettings();

        public Field Workspace { get; set; } = new Field();

        public Field IntersectedField { get; set; } = new Field();

        public Field UnifiedField { get; set; } = new Field();

        public bool UseMatchingWorkspaceSize { get; set; }

        public double CornerRadius { get; set; }

        public List<ScanControllerSettings> ScanControllers { get; set; } = new List<ScanControllerSettings>();

        public OptimizationSettings OptimizationSettings { get; set; } = new OptimizationSettings();

        public string BackgroundPath { get; set; }

        public bool EmbedBackground { get; set; }

        public int NumberOfExecutions { get; set; } = 1;

        public bool Repeat { get; set; }

        public int CorrectionFileIndex { get; set; }

        /// <summary>
        /// Centre of the field the workspace lies in: the intersected or unified field, or else the
        /// first enabled scan head's field.
        /// </summary>
        public dvec3 GetEffectiveOffset()
        {
            switch (MultiHeadMode)
            {
                case MultiHeadMode.IntersectedField:
                    return IntersectedField.Offset;
                case MultiHeadMode.UnifiedField:
                    return UnifiedField.Offset;
                default:
                    return ScanControllers.FirstOrDefault(x => x.IsEnabled)?.Offset ?? dvec3.Zero;
            }
        }

        /// <summary>
        /// Recomputes the intersected and unified fields of the enabled scan heads and sets the
        /// workspace to the field the multi-head mode uses (boxes by centre and size).
        /// </summary>
        public void UpdateSize()
        {
            var fields = ScanControllers.Where(x => x.IsEnabled).ToList();
            if (fields.Count == 0) return;
            var intersectedMin = fields.Select(x => x.Offset - x.FieldSize / 2).Aggregate(dvec3.Max);
            var intersectedMax = fields.Select(x => x.Offset + x.FieldSize / 2).Aggregate(dvec3.Min);
            var unifiedMin = fields.Select(x => x.Offset - x.FieldSize / 2).Aggregate(dvec3.Min);
            var unifiedMax = fields.Select(x => x.Offset + x.FieldSize / 2).Aggregate(dvec3.Max);
            // Fields that do not overlap give an empty intersection at the middle of the gap.
            IntersectedField = new Field { Offset = (intersectedMin + intersectedMax) / 2, Size = dvec3.Max(intersectedMax - intersectedMin, dvec3.Zero) };
            UnifiedField = new Field { Offset = (unifiedMin + unifiedMax) / 2, Size = unifiedMax - unifiedMin };
            Workspace = MultiHeadMode switch
            {
                MultiHeadMode.IntersectedField => new Field { Offset = IntersectedField.Offset, Size = IntersectedField.Size },
                MultiHeadMode.UnifiedField => new Field { Offset = UnifiedField.Offset, Size = UnifiedField.Size },
                _ => new Field { Offset = fields[0].Offset, Size = fields[0].FieldSize }
            };
        }

        /// <summary>
        /// A box given by its centre and size
        /// </summary>
        public class Field
        {
            public dvec3 Offset { get; set; }
            public dvec3 Size { get; set; }
        }

        /// <summary>
        /// The settings of one scan head in the workspace, found by the scan controller's name
        /// </summary>
        public class ScanControllerSettings
        {
            public string Name { get; set; }
            public bool IsEnabled { get; set; }
            public dvec3 Offset { get; set; }
            public dvec3 FieldSize { get; set; }
            public dvec3 HomePosition { get; set; }
            public double CornerRadius { get; set; }
            public List<TilingBound> TilingBounds { get; set; } = new List<TilingBound>();
        }

        /// <summary>
        /// One tile of a scan head's field, from corner P0 to corner P1
        /// </summary>
        public class TilingBound
        {
            public dvec2 P0 { get; set; }
            public dvec2 P1 { get; set; }
            /// <summary>Which side of the line from P0 to P1 the head keeps, and how far each side reaches over it.</summary>
            public bool PositiveSide { get; set; }
            public double DeltaPositiveSide { get; set; }
            public double DeltaNegativeSide { get; set; }
        }

        /// <summary>
        /// Marking on the fly; Enable is only read from old files
        /// </summary>
        public class MarkOntheFlySettings
        {
            public bool Enable { get; set; }

            public OBNELIN.Marker.Profile.Model.MarkOnTheFlyMode Mode { get; set; }
        }
    }
}
