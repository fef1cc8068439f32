/*
 * Configures a Windows API Code Pack CommonOpenFileDialog to pick one existing file, and stores it
 * as BaseDialog of the base class. The PostShowDialog override copies the chosen path into
 * FileName, and takes only the first path if Multiselect has been turned on.
 */
using System.Linq;
using Microsoft.WindowsAPICodePack.Dialogs;

namespace OBNELIN.Marker.Common.GUI
{
    public class ObrotorOpenFileDialog: BaseObrotorFileDialog
    {
        public CommonOpenFileDialog Dialog => BaseDialog as CommonOpenFileDialog;

        public ObrotorOpenFileDialog()
            : base()
        {
            var openFileDialog = new CommonOpenFileDialog
            {
                EnsurePathExists = true,
                EnsureValidNames = true,
                IsFolderPicker = false,
                Multiselect = false
            };

            BaseDialog = openFileDialog;
        }
        
        protected override void PostShowDialog()
        {
            FileName = Dialog.Multiselect ? Dialog.FileNames.FirstOrDefault() :  Dialog.FileName;
        }
    }
}
