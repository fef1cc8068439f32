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
