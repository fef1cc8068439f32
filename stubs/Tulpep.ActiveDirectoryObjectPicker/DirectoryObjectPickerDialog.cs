// Plain stand-in for Tulpep.ActiveDirectoryObjectPicker (not served by a registry): the picker of
// users and groups from Active Directory. No directory service is reachable from this stand-in,
// so the dialog returns Cancel and selects nothing.
using System;
using System.Windows.Forms;

namespace Tulpep.ActiveDirectoryObjectPicker
{
    [Flags]
    public enum ObjectTypes
    {
        None = 0,
        Users = 0x1,
        Groups = 0x2,
        Computers = 0x4,
    }

    [Flags]
    public enum Locations
    {
        None = 0,
        LocalComputer = 0x1,
        JoinedDomain = 0x2,
        All = 0x7FFF,
    }

    public class DirectoryObject
    {
        public string Name { get; set; }

        public string SchemaClassName { get; set; }

        public string Upn { get; set; }
    }

    public class DirectoryObjectPickerDialog
    {
        public ObjectTypes AllowedObjectTypes { get; set; }

        public ObjectTypes DefaultObjectTypes { get; set; }

        public Locations AllowedLocations { get; set; }

        public Locations DefaultLocations { get; set; }

        public bool MultiSelect { get; set; }

        public bool ShowAdvancedView { get; set; }

        public DirectoryObject[] SelectedObjects { get; private set; } = new DirectoryObject[0];

        public DialogResult ShowDialog() => DialogResult.Cancel;
    }
}
