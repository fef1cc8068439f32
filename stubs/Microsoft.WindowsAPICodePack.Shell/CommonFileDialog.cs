// Plain stand-in for the Windows API Code Pack shell dialogs (not served by the registry): holds
// the dialog's settings; no shell dialog exists here, so ShowDialog answers Cancel.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult
    {
        None = 0,
        Ok = 1,
        Cancel = 2
    }

    public class CommonFileDialogFilter
    {
        public CommonFileDialogFilter(string displayName, string extensionList)
        {
            DisplayName = displayName;
            ExtensionList = extensionList;
        }

        public string DisplayName { get; set; }
        public string ExtensionList { get; }
    }

    public abstract class CommonFileDialog
    {
        public string Title { get; set; }
        public string DefaultFileName { get; set; }
        public string DefaultExtension { get; set; }
        public string InitialDirectory { get; set; }
        public bool EnsurePathExists { get; set; }
        public bool EnsureValidNames { get; set; }
        public Collection<CommonFileDialogFilter> Filters { get; } = new Collection<CommonFileDialogFilter>();
        public string FileName { get; protected set; }

        public CommonFileDialogResult ShowDialog() => CommonFileDialogResult.Cancel;
    }

    public class CommonOpenFileDialog : CommonFileDialog
    {
        public bool IsFolderPicker { get; set; }
        public bool Multiselect { get; set; }
        /// <summary>
        /// FileName is never set here, so FileNames is always empty. In the Code Pack it lists each
        /// file picked, several when Multiselect is on.
        /// </summary>
        public IEnumerable<string> FileNames => FileName == null ? new string[0] : new[] { FileName };
    }

    public class CommonSaveFileDialog : CommonFileDialog
    {
    }
}
