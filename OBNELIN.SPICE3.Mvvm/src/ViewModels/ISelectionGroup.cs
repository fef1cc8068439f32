/*
 * A named set of options plus the currently chosen one, both settable.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace OBNELIN.SPICE3.Mvvm.ViewModels
{
    public interface ISelectionGroup
    {
        String Name { get; }

        ISelection Selection { get; set; }

        IEnumerable<ISelection> Selections { get; set; }
    }
}
