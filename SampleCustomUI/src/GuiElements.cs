/*
 * Holds display strings and a port number as bindable properties, and raises PropertyChanged with
 * the property's name each time a setter runs, so a bound view can refresh. Each setter stores
 * first and then notifies, and none compares old with new values, so assigning an unchanged value
 * still raises the event.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SampleCustomUI
{
    internal class GuiElements : INotifyPropertyChanged
    {
        private string _hostInfo;
        private string _status;
        private string _activeJob;
        private string _ipAddress;

        private int _port;
        private string _buttonText;

        public string HostInfo {
            get {
                return this._hostInfo;
            }
            set {
                this._hostInfo = value;
                this.NotifyPropertyChanged("HostInfo");
            }
        }

        public string IpAddress {
            get {
                return this._ipAddress;
            }
            set {
                this._ipAddress = value;
                this.NotifyPropertyChanged("IpAddress");
            }
        }

        public int Port {
            get {
                return this._port;
            }
            set {
                this._port = value;
                this.NotifyPropertyChanged("Port");
            }
        }

        public string ButtonText {
            get {
                return this._buttonText;
            }
            set {
                this._buttonText = value;
                this.NotifyPropertyChanged("ButtonText");
            }
        }

        public string ActiveJob {
            get {
                return this._activeJob;
            }
            set {
                this._activeJob = value;
                this.NotifyPropertyChanged("ActiveJob");
            }
        }

        /// <summary>
        /// Backed by _status, but the notification uses the public name "StatusMessages", which is
        /// what binding listeners match on.
        /// </summary>
        public string StatusMessages {
            get {
                return this._status;
            }
            set {
                this._status = value;
                this.NotifyPropertyChanged("StatusMessages");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Every setter here passes its name explicitly; CallerMemberName only supplies the calling
        /// member's name when the argument is omitted.
        /// </summary>
        protected virtual void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            // The event field is null while nothing has subscribed.
            if (this.PropertyChanged != null) {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
