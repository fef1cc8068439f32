/*
 * Holds the values a remote-interface view binds to, raising PropertyChanged whenever a setter
 * runs. IpAddress, Port and IsAutoListening also persist through RemoteInterfaceView.SaveSettings,
 * so that property must be assigned before they are changed.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace OBNELIN.Marker.RemoteInterfacePlugin {
	class GuiElements : INotifyPropertyChanged {

		private string _hostInfo;
		private string _status;
		private string _activeJob;

		public ObservableCollection<string> _ipAddresses;
		private string _ipAddress;
		private int _port;
		private bool _isAutoListening;
		private string _buttonText;

		public string HostInfo {
			get {
				return _hostInfo;
			}
			set {
				_hostInfo = value;
				NotifyPropertyChanged();
			}
		}

		/// <summary>
		/// Replacing the whole collection raises a notification for IpAddresses.
		/// </summary>
		public ObservableCollection<string> IpAddresses {
			get {
				return _ipAddresses;
			}
			set {
				_ipAddresses = value;
				NotifyPropertyChanged();
			}
		}

		public string IpAddress {
			get {
				return _ipAddress;
			}
			set {
				// Notifies and saves only on a real change; string inequality compares by value.
				if(_ipAddress != value) {
					_ipAddress = value;
					NotifyPropertyChanged();
					RemoteInterfaceView.SaveSettings();
				}
			}
		}

		public int Port {
			get {
				return _port;
			}
			set {
				if(_port != value) {
					_port = value;
					NotifyPropertyChanged();
					RemoteInterfaceView.SaveSettings();
				}
			}
		}

		public bool IsAutoListening {
			get {
				return _isAutoListening;
			}
			set {
				if(_isAutoListening != value) {
					_isAutoListening = value;
					NotifyPropertyChanged();
					RemoteInterfaceView.SaveSettings();
				}
			}
		}

		public string ButtonText {
			get {
				return _buttonText;
			}
			set {
				_buttonText = value;
				NotifyPropertyChanged();
			}
		}

		public string ActiveJob {
			get {
				return _activeJob;
			}
			set {
				_activeJob = value;
				NotifyPropertyChanged();
			}
		}
		public String StatusMessages {
			get {
				return _status;
			}
			set {
				_status = value;
				NotifyPropertyChanged();
			}
		}

		/// <summary>
		/// Receives the SaveSettings calls from the three persisted setters; while null, changing
		/// them throws.
		/// </summary>
		internal RemoteInterfaceView RemoteInterfaceView {
			get;
			set;
		}

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// CallerMemberName supplies the calling property's name, so Port's setter raises "Port".
		/// </summary>
		protected virtual void NotifyPropertyChanged([CallerMemberName] string propertyName = "") {
			// With no subscribers the null-conditional call does nothing.
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
