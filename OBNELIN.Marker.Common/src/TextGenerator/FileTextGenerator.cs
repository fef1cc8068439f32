using System;
using System.IO;

namespace OBNELIN.Marker.Common.TextGenerator
{
    /// <summary>
    /// Takes the text line by line from a file: the counter (from Start, 1 = first line) picks
    /// the line. Past the last line the text is empty, or starts again at the first line when
    /// WrapAround is set.
    /// </summary>
    public class FileTextGenerator : BaseIncrementalTextGenerator
    {
        private string[] _cachedLines;
        private string _cachedPath;

        public string Path { get; set; }

        /// <summary>Reads the file once and keeps its lines; otherwise it is read for each value.</summary>
        public bool CacheFile { get; set; } = true;

        public bool WrapAround { get; set; }

        protected override void UpdateNextValue(bool peek, bool preUpdate, Guid? simulationID, bool isForced)
        {
            var index = GetCurrentIndex(peek || preUpdate) - 1;
            var lines = ReadLines();
            if (lines.Length == 0 || index < 0)
                LastValue = string.Empty;
            else if (index >= lines.Length)
                LastValue = WrapAround ? lines[index % lines.Length] : string.Empty;
            else
                LastValue = lines[index];
        }

        private string[] ReadLines()
        {
            if (string.IsNullOrWhiteSpace(Path) || !File.Exists(Path))
                return new string[0];
            if (!CacheFile)
                return File.ReadAllLines(Path);
            if (_cachedLines == null || _cachedPath != Path)
            {
                _cachedLines = File.ReadAllLines(Path);
                _cachedPath = Path;
            }
            return _cachedLines;
        }

        public override TextGeneratorType Type => TextGeneratorType.File;
    }
}
