using System.Linq;
using Microsoft.WindowsAPICodePack.Dialogs;

namespace OBNELIN.Marker.Common.GUI
{
    /// <summary>
    /// File dialog wrapper: Filter takes "name|pattern;pattern|name|pattern" pairs, and after a
    /// confirmed ShowDialog FileName holds the picked path.
    /// </summary>
    public abstract class BaseObrotorFileDialog
    {
        protected CommonFileDialog BaseDialog { get; set; }

        public string Filter { get; set; }

        public string FileName { get; protected set; }

        public bool ShowDialog()
        {
            BaseDialog.Filters.Clear();
            var parts = (Filter ?? string.Empty).Split('|');
            for (var i = 0; i + 1 < parts.Length; i += 2)
                BaseDialog.Filters.Add(new CommonFileDialogFilter(parts[i], parts[i + 1]));

            if (BaseDialog.ShowDialog() != CommonFileDialogResult.Ok)
                return false;
            PostShowDialog();
            return true;
        }

        protected abstract void PostShowDialog();
    }
}
