/*
 * Code-behind for the marking view that only loads its XAML on top of BaseBindableView.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Prism.Events;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Shared.GUI;

namespace OBNELIN.Marker.GUI.Main.Views
{
    public partial class MarkingView : BaseBindableView
    {
        #region Constructor

        public MarkingView()
        {
            InitializeComponent();
        }
        
        #endregion
    }
}
