/*
 * MahApps Metro window preset as a dialog: sized to its content, centered on its owner, kept off
 * the taskbar, without min/max buttons or transitions.
 */
using MahApps.Metro.Controls;
using System.Windows;
using System.Windows.Controls;

namespace MultiPointEditor.Common.Controls;

public class MetroDialog : MetroWindow
{
    public MetroDialog()
    {
        TitleCharacterCasing = CharacterCasing.Normal;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        WindowTransitionsEnabled = false;
        ShowInTaskbar = false;
        ShowMaxRestoreButton = false;
        ShowMinButton = false;
    }
}
