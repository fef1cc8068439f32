/*
 * Backs one editable row of a port mapping grid. The setters that change the mapping (direction,
 * size, physical port, start bit) go through ChangeMapping: a shallow copy carrying the new value
 * is handed with the current row to PropertyChanging listeners before the field changes, so a
 * listener can check the proposed mapping against the other rows and throw to stop it. Name and
 * polarity skip that check. PortSize and BlockedBits are derived from the two dictionaries the
 * owner assigns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OBNELIN.Marker.Device.IOController;
using OBNELIN.SPICE3;
using Prism.Mvvm;
using Polarity = OBNELIN.Marker.Device.IOController.Polarity;

namespace OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3
{
    /// <summary>
    /// One row of the port map table of the IO controller settings. A change of the mapping is
    /// offered to PropertyChanging first (old row, row with the new value); a handler that throws
    /// rejects it.
    /// </summary>
    public class PortMapItemViewModel : BindableBase
    {
        private string _logicalPortName;
        private PortDirection _dataDirection;
        private Polarity _polarity;
        private int _dataSize;
        private IOPort _physicalPortName;
        private int _startingBitOffset;
        private bool _isSelected;

        public event Action<PortMapItemViewModel, PortMapItemViewModel> PropertyChanging;
        public event Action SelectionChanged;

        /// <summary>
        /// Both maps are keyed by physical port; left null, they give a port size of 0 and no
        /// blocked pins.
        /// </summary>
        public Dictionary<IOPort, int> PortSizeMap { get; set; }
        public Dictionary<IOPort, int> PortBlockedPinsMap { get; set; }

        public string LogicalPortName
        {
            get => _logicalPortName;
            set => SetProperty(ref _logicalPortName, value);
        }

        public PortDirection DataDirection
        {
            get => _dataDirection;
            set => ChangeMapping(x => x._dataDirection = value, () => SetProperty(ref _dataDirection, value));
        }

        public Polarity Polarity
        {
            get => _polarity;
            set => SetProperty(ref _polarity, value);
        }

        public int DataSize
        {
            get => _dataSize;
            set => ChangeMapping(x => x._dataSize = value, () => SetProperty(ref _dataSize, value));
        }

        public IOPort PhysicalPortName
        {
            get => _physicalPortName;
            set => ChangeMapping(x => x._physicalPortName = value, () => SetProperty(ref _physicalPortName, value));
        }

        public int StartingBitOffset
        {
            get => _startingBitOffset;
            set => ChangeMapping(x => x._startingBitOffset = value, () => SetProperty(ref _startingBitOffset, value));
        }

        /// <summary>
        /// 0 when the map is missing or has no entry for the selected physical port.
        /// </summary>
        public int PortSize => PortSizeMap != null && PortSizeMap.TryGetValue(PhysicalPortName, out var size) ? size : 0;

        /// <summary>
        /// Pins of the physical port that the special functions occupy.
        /// </summary>
        public IList<int> BlockedBits =>
            PortBlockedPinsMap != null && PortBlockedPinsMap.TryGetValue(PhysicalPortName, out var mask)
                ? Enumerable.Range(0, 32).Where(i => (mask & (1 << i)) != 0).ToList()
                : new List<int>();

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Prism's SetProperty returns false for an equal value, so SelectionChanged fires
                // only on a real change.
                if (SetProperty(ref _isSelected, value))
                    SelectionChanged?.Invoke();
            }
        }

        /// <summary>
        /// An empty property name tells WPF bindings that every property of the row changed.
        /// </summary>
        public void Refresh() => RaisePropertyChanged(string.Empty);

        public void RefreshBlockedBits() => RaisePropertyChanged(nameof(BlockedBits));

        private void ChangeMapping(Action<PortMapItemViewModel> applyToCopy, Action apply)
        {
            // MemberwiseClone is shallow: the copy shares the dictionaries and only serves to show
            // listeners the proposed state. For DataSize 4 to 8, the copy holds 8 while this row
            // still holds 4 during the handlers.
            var changed = (PortMapItemViewModel)MemberwiseClone();
            applyToCopy(changed);
            // An exception thrown by a handler leaves the setter here, before apply runs, so the
            // field keeps its old value.
            PropertyChanging?.Invoke(this, changed);
            apply();
            // Raised after every mapping setter, even when SetProperty found the value unchanged.
            RaisePropertyChanged(nameof(PortSize));
        }
    }
}
