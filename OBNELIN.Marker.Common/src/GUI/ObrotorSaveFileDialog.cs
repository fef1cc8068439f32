/*
 * Save-file dialog that has the shell check that the folder exists and that the name is valid. It
 * copies the chosen path into FileName after the base class sees an Ok result.
 */
using Microsoft.WindowsAPICodePack.Dialogs;

namespace OBNELIN.Marker.Common.GUI
{
    public class ObrotorSaveFileDialog : BaseObrotorFileDialog
    {
        public CommonSaveFileDialog Dialog => BaseDialog as CommonSaveFileDialog;

        public ObrotorSaveFileDialog()
        {
            BaseDialog = new CommonSaveFileDialog
            {
                EnsurePathExists = true,
                EnsureValidNames = true
            };
        }

        protected override void PostShowDialog()
        {
            // This runs only after an Ok result, so a cancel leaves FileName at its earlier value.
            FileName = Dialog.FileName;
        }
    }
}
