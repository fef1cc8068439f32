/*
 * Holds the editor's user settings with their defaults: recent documents, connection IP, backup
 * options, field parameters and display unit.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using OBNELIN.Marker.Corrections;

namespace MultiPointEditor.Common
{
    public class MultiPointEditorSettings
    {
        public MultiPointEditorSettings()
        {
        }

        public ObservableCollection<string> RecentDocuments { get; set; } = new ();
        public string IP { get; set; }
        public bool CreateBackup { get; set; }

        /// <summary>
        /// The default backup location, used until a stored value replaces it.
        /// </summary>
        public string BackupPath { get; set; } =
            @"C:\Documents and Settings\All Users\Application Data\OBNELIN\Correction Files\Backup";

        public HashSet<FieldParameter> FieldParameters { get; set; } = new ();
        // set display unit to 20-bit by default for backwards compatibility
        public DisplayUnits DisplayUnits { get; set; } = DisplayUnits.Bit20;
    }
}
