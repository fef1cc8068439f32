/*
 * Configures a CommonOpenFileDialog with IsFolderPicker set, so the dialog held in BaseDialog
 * picks one existing folder. The PostShowDialog override copies the chosen folder path into
 * FileName, or the first path when Multiselect is on.
 */
using System.Linq;
using Microsoft.WindowsAPICodePack.Dialogs;

namespace OBNELIN.Marker.Common.GUI
{
    public class ObrotorPickFolderDialog : BaseObrotorFileDialog
    {
        public CommonOpenFileDialog Dialog => BaseDialog as CommonOpenFileDialog;

        public ObrotorPickFolderDialog()
        {
            var openFileDialog = new CommonOpenFileDialog
            {
                EnsurePathExists = true,
                EnsureValidNames = true,
                IsFolderPicker = true,
                Multiselect = false
            };

            BaseDialog = openFileDialog;
        }

        protected override void PostShowDialog()
        {
            FileName = Dialog.Multiselect ? Dialog.FileNames.FirstOrDefault() : Dialog.FileName;
        }
    }
}
