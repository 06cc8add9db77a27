/*
 * Keeps a sorted list of the COM port names present on the local machine and refreshes it when WMI
 * reports a device change. A WMI event watcher calls DiscoverSerialDevices on its own thread. That
 * method queries working Plug and Play devices, takes the "(COMn)" part of each caption and
 * compares the names found with the current list. Only when a name has appeared or disappeared is
 * the list replaced, and then PropertyChanged for SerialPorts and Changed are raised in that
 * order. Dispose stops the watcher and unsubscribes from it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Management;
using System.Runtime.CompilerServices;
using System.Diagnostics;


namespace mibelia {

    public delegate void SerManagerChangedEventHandler(object sender, EventArgs e);

    public sealed class SerialPortManager : IDisposable, INotifyPropertyChanged
    {
        #region Public Events

        public event SerManagerChangedEventHandler Changed;

        #endregion

        #region Constructors

        /// <summary>
        /// No scan runs here, so SerialPorts stays empty until the first device event or an
        /// explicit call to DiscoverSerialDevices.
        /// </summary>
        public SerialPortManager()
        {
            _deviceWatcher.EventArrived += _deviceWatcher_EventArrived;
            _deviceWatcher.Start();
        }

        #endregion

        #region Destructors

        public void Dispose()
        {
            _deviceWatcher.Stop();
            _deviceWatcher.EventArrived -= _deviceWatcher_EventArrived;
            _deviceWatcher.Dispose();
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Raised only after SerialPorts has been replaced and announced, so handlers see the new
        /// list.
        /// </summary>
        private void OnChanged(EventArgs e)
        {
            if (Changed != null) Changed(this, e);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Runs on the watcher's thread, so handlers of Changed and PropertyChanged are called on
        /// that thread as well.
        /// </summary>
        private void _deviceWatcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            DiscoverSerialDevices();
        }

        private static ConnectionOptions PrepareOptions()
        {
            ConnectionOptions options = new ConnectionOptions();
            options.Impersonation = ImpersonationLevel.Impersonate;
            options.Authentication = AuthenticationLevel.Default;
            options.EnablePrivileges = true;
            return options;
        }

        /// <summary>
        /// Builds a path such as \\MACHINE\root\CIMV2 and connects at once, so a connection failure
        /// is thrown here, before any query runs.
        /// </summary>
        private static ManagementScope PrepareScope(string machineName, ConnectionOptions options, string path)
        {
            ManagementScope scope = new ManagementScope();
            scope.Path = new ManagementPath(@"\\" + machineName + path);
            scope.Options = options;
            scope.Connect();
            return scope;
        }

        /// <summary>
        /// Synchronized, because the device watcher calls it from its own thread while the
        /// application may call it too: one scan replaces the port list at a time.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void DiscoverSerialDevices()
        {

            List<string> portNames = new List<string>();

            try {
                // Preparing query options
                ConnectionOptions options = PrepareOptions();

                // Preparing query Scope
                ManagementScope scope = PrepareScope(Environment.MachineName, options, @"\root\CIMV2");

                ObjectQuery query = new ObjectQuery(
                    @"SELECT * FROM Win32_PnPEntity WHERE ConfigManagerErrorCode = 0");

                // Executing query with prepared Scope and Query
                using (ManagementObjectSearcher querySearcher = new ManagementObjectSearcher(scope, query)) {
                    string caption = null;
                    foreach (ManagementObject mObj in querySearcher.Get()) {
                        if (mObj != null) {
                            // read the friendly name
                            object objPropValue = mObj["Caption"];
                            if (objPropValue != null) {
                                caption = objPropValue.ToString();
                                // With the caption "USB Serial Device (COM3)", LastIndexOf gives
                                // "(COM3)", and removing the parentheses leaves "COM3"; an earlier
                                // "(COM" in the caption is ignored.
                                if (caption.Contains("(COM")) {
                                    string comName = caption.Substring(caption.LastIndexOf("(COM"))
                                        .Replace("(", string.Empty)
                                        .Replace(")", string.Empty);
                                    portNames.Add(comName);
                                }
                            }
                        }
                    }
                }

                // ToList evaluates both differences before _serialPorts is cleared below; Except
                // compares distinct names, so duplicates do not count as changes.
                IEnumerable<string> removed = _serialPorts.Except(portNames).ToList();
                IEnumerable<string> added = portNames.Except(_serialPorts).ToList();

                if (added.Any() || removed.Any()) {
                    // Uses the default string order, so "COM10" sorts before "COM2".
                    portNames.Sort();
                    // The old list object is emptied before it is replaced, so callers still
                    // holding it will see it empty. The setter announces the new list.
                    _serialPorts.Clear();
                    SerialPorts = portNames;
                    OnChanged(EventArgs.Empty);
                }
            } catch (ManagementException e) {
                // Only WMI errors are caught here; the list is then left as it was.
                Debug.WriteLine("An error occurred while querying for WMI data: " + e.Message);
            }
        }

        #endregion

        #region Public Properties

        public List<string> SerialPorts
        {
            get { return _serialPorts; }
            // Private, so only DiscoverSerialDevices replaces the list.
            private set
            {
                _serialPorts = value;
                OnPropertyChanged("SerialPorts");
            }
        }

        #endregion

        #region Fields

        /// <summary>
        /// Field initializers run before the constructor body, so the watcher exists when the
        /// constructor subscribes to it and starts it.
        /// </summary>
        private readonly ManagementEventWatcher _deviceWatcher = new ManagementEventWatcher(new WqlEventQuery(
                "SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 2 OR EventType = 3"));
        private List<string> _serialPorts = new List<string>();

        #endregion

        #region INotifyPropertyChanged



        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // The handler is copied to a local, so a subscriber removed on another thread between
            // the check and the call cannot cause a null invocation.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

    }


}
