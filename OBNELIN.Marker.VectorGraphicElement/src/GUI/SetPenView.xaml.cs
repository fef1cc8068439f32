/*
 * Edits a set-pen step. PenNumber goes through SetPropertyInvokeCommandChanged, while the default
 * pen number, the pen resolution map and the edit-pen flag change only through SetProperty and so
 * only notify bindings. The view is its own DataContext and returns a fixed help identifier.
 */
using GlmSharp;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Common.GUI;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;

namespace OBNELIN.Marker.VectorGraphicElement.GUI
{
    [SuppressMessage("Language", "CS8767:Nullability of reference types in type of parameter doesn\'t match implicitly implemented member (possibly because of nullability attributes).", Justification = "<Pending>")]
    public partial class SetPenView : BaseVectorGraphicElementView, IHelpView
    {
        /// <summary>
        /// The pen number is 1 until it is assigned.
        /// </summary>
        private int _penNumber = 1;

        public int PenNumber
        {
            get { return _penNumber; }
            set { SetPropertyInvokeCommandChanged(ref _penNumber, value, GetType()); }
        }

        private int _defaultPenNumber;

        public int DefaultPenNumber
        {
            get { return _defaultPenNumber; }
            set { SetProperty(ref _defaultPenNumber, value); }
        }

        /// <summary>
        /// The map is keyed by pen number and pairs a doesOverride flag with a MarkerPen. It is
        /// only stored and change-notified here.
        /// </summary>
        private IDictionary<int, (bool doesOverride, MarkerPen pen)> _penNumberResolutionMap;

        public IDictionary<int, (bool doesOverride, MarkerPen pen)> PenNumberResolutionMap
        {
            get { return _penNumberResolutionMap; }
            set { SetProperty(ref _penNumberResolutionMap, value); }
        }

        private bool _showEditPen;

        public bool ShowEditPen
        {
            get { return _showEditPen; }
            set { SetProperty(ref _showEditPen, value); }
        }

        public SetPenView()
        {
            // The flag is set before DataContext and InitializeComponent, so the first binding
            // pass already sees it as true.
            ShowEditPen = true;
            DataContext = this;
            InitializeComponent();
        }

        public string GetHelpID()
        {
            return "nameddest_Table_029";
        }
    }
}
