/*
 * Holds five identification strings of a camera for data binding. Each property setter stores the
 * value and then raises PropertyChanged with that property's name. A bound view therefore
 * refreshes on every assignment, even when the new value equals the old one.
 */
using System.ComponentModel;

namespace OBNELIN.Marker.CamerasPlugin
{
    /// <summary>
    /// The identification of the connected camera that the settings views show in their info tab.
    /// </summary>
    public class InfoGuiData : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private string _vendorName;
        private string _modelName;
        private string _version;
        private string _serialNumber;
        private string _connectionID;

        public string VendorName { get => _vendorName; set { _vendorName = value; RaisePropertyChanged(nameof(VendorName)); } }

        public string ModelName { get => _modelName; set { _modelName = value; RaisePropertyChanged(nameof(ModelName)); } }

        public string Version { get => _version; set { _version = value; RaisePropertyChanged(nameof(Version)); } }

        public string SerialNumber { get => _serialNumber; set { _serialNumber = value; RaisePropertyChanged(nameof(SerialNumber)); } }

        public string ConnectionID { get => _connectionID; set { _connectionID = value; RaisePropertyChanged(nameof(ConnectionID)); } }

        /// <summary>
        /// The null-conditional invoke turns raising into a no-op while nothing is subscribed.
        /// </summary>
        private void RaisePropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
