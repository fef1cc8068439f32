/*
 * Holds one named value of a found object with its display title and tooltip.
 * BaseFoundImageProcessingObject.SetFilter clears the name and value of unselected entries, which
 * makes IsFilterable false.
 */
using System.Collections.Generic;
using System.Text;

namespace OBNELIN.Marker.JobElement.ImageProcessing
{
    public class FoundObjectProperty
    {
        public string PropertyName { get; set; }
        public object PropertyValue { get; set; }
        public string Title { get; set; }
        public string ToolTip { get; set; }

        public string ToString()
        {
            return this.Title;
        }

        public bool IsFilterable => PropertyName != null && PropertyValue != null;

        public static string ToString(IEnumerable<FoundObjectProperty> objects)
        {
            StringBuilder sb = new StringBuilder();

            // Null entries and entries with empty titles are skipped; each remaining entry becomes
            // a " - Title" line.
            foreach (var foundObject in objects)
                if (!string.IsNullOrEmpty(foundObject?.Title))
                    sb.AppendLine(" - " + foundObject.ToString());

            return sb.ToString();
        }
    }
}
