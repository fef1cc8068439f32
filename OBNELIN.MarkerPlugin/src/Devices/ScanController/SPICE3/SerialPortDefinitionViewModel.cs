/*
 * Wraps a serial port definition together with a selection flag. It raises SelectionChanged
 * whenever that flag actually flips, so an owner can track which rows are selected.
 */
using System;
using OBNELIN.Marker.Device.SerialController;
using Prism.Mvvm;

namespace OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3
{
    /// <summary>
    /// One serial port definition as a selectable row of the serial controller settings.
    /// </summary>
    public class SerialPortDefinitionViewModel : BindableBase
    {
        /// <summary>
        /// Starts with an empty definition, never null, so bindings to its members work before one
        /// is assigned.
        /// </summary>
        private SerialPortDefinition _serialPortDefinition = new SerialPortDefinition();
        private bool _isSelected;

        public event Action SelectionChanged;

        public SerialPortDefinition SerialPortDefinition
        {
            get => _serialPortDefinition;
            set => SetProperty(ref _serialPortDefinition, value);
        }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // SetProperty returns true only on a real change, so assigning the current value
                // again neither notifies bindings nor raises SelectionChanged.
                if (SetProperty(ref _isSelected, value))
                    SelectionChanged?.Invoke();
            }
        }
    }
}
