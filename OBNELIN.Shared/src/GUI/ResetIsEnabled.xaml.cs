/*
 * Hosts content that stays enabled even inside disabled ancestors.
 */
using System.Windows;
using System.Windows.Controls;

namespace OBNELIN.Shared.GUI
{
    public class ResetIsEnabled : ContentControl
    {
        static ResetIsEnabled()
        {
            // Identity coercion keeps the set value instead of the false WPF would inherit from a
            // disabled parent.
            IsEnabledProperty.OverrideMetadata(typeof(ResetIsEnabled), new UIPropertyMetadata(true,(x, y) =>{ },  (_, x) =>x));
        }
    }
}
