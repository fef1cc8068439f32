/*
 * Holds the inputs of a move dialog: a target X, Y and Z, an absolute or relative mode, and a
 * scope. The values are bound through SetProperty. When the dialog returns, AppendResultParameters
 * adds them to the result for the caller.
 */
using GlmSharp;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.Interactivity;
using Prism.Services.Dialogs;

namespace OBNELIN.Marker.GUI.Plugin.Views
{
    public class MoveThumbViewModel :  BaseDialogAwareViewModel
    {
        private bool _isAbsolute = true;
        private bool _isRelative;
        private double _xPosition;
        private double _yPosition;
        private double _zPosition;
        private MoveThumbScope _selectedScope;

        public bool IsAbsolute
        {
            get => _isAbsolute;
            set => SetProperty(ref _isAbsolute, value);
        }

        public bool IsRelative
        {
            get => _isRelative;
            set => SetProperty(ref _isRelative, value);
        }

        public double XPosition
        {
            get => _xPosition;
            set => SetProperty(ref _xPosition, value);
        }

        public double YPosition
        {
            get => _yPosition;
            set => SetProperty(ref _yPosition, value);
        }

        public double ZPosition
        {
            get => _zPosition;
            set => SetProperty(ref _zPosition, value);
        }

        /// <summary>
        /// Built anew on each read from the three coordinates, so it reflects the latest edits. It
        /// raises no change notification of its own.
        /// </summary>
        public dvec3 Position => new dvec3(XPosition, YPosition, ZPosition);

        public MoveThumbScope SelectedScope
        {
            get =>_selectedScope;
            set => SetProperty(ref _selectedScope, value);
        }

        protected override void AppendResultParameters(IDialogParameters dialogParameters)
        {
            base.AppendResultParameters(dialogParameters);

            // IsAbsolute is not passed back, so callers tell the mode from IsRelative alone.
            dialogParameters.Add(() => SelectedScope);
            dialogParameters.Add(() => IsRelative);
            dialogParameters.Add(() => Position);
        }
    }
}
