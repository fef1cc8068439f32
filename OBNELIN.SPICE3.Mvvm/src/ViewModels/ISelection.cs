/*
 * One selectable option: value, display text, settable selected flag and owning group.
 */
using System;
using System.Windows;

namespace OBNELIN.SPICE3.Mvvm.ViewModels
{
    public interface ISelection
    {
        ISelectionGroup Group { get; }

        object Value { get; }

        Boolean IsSelected { get; set; }

        String Text { get; }
    }
}
