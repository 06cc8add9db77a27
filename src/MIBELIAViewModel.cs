/*
 * Holds the state a view binds to for the serial-port panel: the known port names, the numbers of
 * the active ports, four log texts and a button flag. Each setter and append method changes its
 * field under _locker, which is inherited from the base class, and raises PropertyChanged only
 * after it has left the lock. PortIsReady is derived: replacing, adding to or removing from the
 * active ports recomputes it as whether at least one port is active.
 */
using mibelia.ViewModels;
using System.Collections.Generic;
using System.ComponentModel;
using System.Management;
using System.Runtime.CompilerServices;
using System.IO.Ports;
using mibelia.LogBase;


namespace mibelia {
    public class MIBELIAViewModel : MIBELIAViewModelBase {
        private bool _portIsReady;
        private List<string> _PortList;
        private List<int> _ActivePorts;
        private string _LogTextMIBELIA;
        private string _LogTextCommand;
        private string _LogTextAVR;
        private string _LogTextSnake;
        private bool _buttonCheckEnabled;

        public bool PanelPortIsEnabled {
            // Reads _PortList.Count, so PortList must have been set before this is read.
            get { if (_PortList.Count > 0) return true; else return false; }
        }

        public bool PortIsReady {
            get { return _portIsReady; }
            // An empty property name tells bindings that every property may have changed, so
            // PanelPortIsEnabled is read again as well.
            set { lock (_locker) { _portIsReady = value; }; OnPropertyChanged(new PropertyChangedEventArgs("")); }
        }

        public bool ButtonCheckEnabled {
            get { return _buttonCheckEnabled; }
            set { lock (_locker) { _buttonCheckEnabled = value; }; OnPropertyChanged(new PropertyChangedEventArgs("ButtonCheckEnabled")); }
        }

        public List<string> PortList {
            get { return _PortList; }
            set { lock (_locker) { _PortList = value; }; OnPropertyChanged(new PropertyChangedEventArgs("")); }
        }

        public List<int> ActivePorts {
            get { return _ActivePorts; }
            // Sets _portIsReady directly instead of through its setter, so only PortIsReady is
            // announced; the value must not be null, and an empty list gives false.
            set { lock (_locker) { _ActivePorts = value; if (_ActivePorts.Count > 0) _portIsReady = true; else _portIsReady = false; }; OnPropertyChanged(new PropertyChangedEventArgs("PortIsReady")); }
        }
        public void addActivePort(int port) { lock (_locker) { _ActivePorts.Add(port); _portIsReady = true; }; OnPropertyChanged(new PropertyChangedEventArgs("PortIsReady")); }
        /// <summary>
        /// Duplicates are kept: if port 3 is added twice and removed once, one entry remains and
        /// PortIsReady stays true.
        /// </summary>
        public void removeActivePort(int port) { lock (_locker) { _ActivePorts.Remove(port); if (ActivePorts.Count == 0) _portIsReady = false; }; OnPropertyChanged(new PropertyChangedEventArgs("PortIsReady")); }

        public string LogTextMIBELIA {
            get { return _LogTextMIBELIA; }
            set { lock (_locker) { _LogTextMIBELIA = value; }; OnPropertyChanged(new PropertyChangedEventArgs("LogTextMIBELIA")); }
        }
        /// <summary>
        /// Each append builds a new string from the whole text; a null starting text acts as empty.
        /// </summary>
        public void appendLogTextMIBELIA(string t) { lock (_locker) { _LogTextMIBELIA += t; }; OnPropertyChanged(new PropertyChangedEventArgs("LogTextMIBELIA")); }

        public string LogTextCommand {
            get { return _LogTextCommand; }
            set { lock (_locker) { _LogTextCommand = value; }; OnPropertyChanged(new PropertyChangedEventArgs("LogTextCommand")); }

        }
        public void appendLogTextCommand(string t) { lock (_locker) { _LogTextCommand += t; }; OnPropertyChanged(new PropertyChangedEventArgs("LogTextCommand")); }

        public string LogTextAVR {
            get { return _LogTextAVR; }
            set { lock (_locker) { _LogTextAVR = value; }; OnPropertyChanged(new PropertyChangedEventArgs("LogTextAVR")); }
        }
        public void appendLogTextAVR(string t) { lock (_locker) { _LogTextAVR += t; }; OnPropertyChanged(new PropertyChangedEventArgs("LogTextAVR")); }

        public string LogTextSnake {
            get { return _LogTextSnake; }
            set { lock (_locker) { _LogTextSnake = value; }; OnPropertyChanged(new PropertyChangedEventArgs("LogTextSnake")); }
        }
        public void appendLogTextSnake(string t) { lock (_locker) { _LogTextSnake += t; }; OnPropertyChanged(new PropertyChangedEventArgs("LogTextSnake")); }
    }
}
