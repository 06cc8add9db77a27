// Stand-in for WMI (System.Management), which only Windows hosts; mibelia references it instead
// of the framework's assembly when it is not built on Windows. It holds only what
// SerialPortManager uses. This machine's serial ports are the entries named COM<number> in the
// working folder (devices or links, which SerialPort opens by that name): the Win32_PnPEntity
// query lists each of them with the caption Windows gives it, and the device-change watcher
// raises EventArrived whenever that set of entries changes.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace System.Management
{
    public enum ImpersonationLevel { Default, Anonymous, Identify, Impersonate, Delegate }

    public enum AuthenticationLevel { Default, None, Connect, Call, Packet, PacketIntegrity, PacketPrivacy, Unchanged }

    public class ConnectionOptions
    {
        public ImpersonationLevel Impersonation { get; set; }
        public AuthenticationLevel Authentication { get; set; }
        public bool EnablePrivileges { get; set; }
    }

    public class ManagementPath
    {
        public ManagementPath(string path)
        {
            Path = path;
        }

        public string Path { get; }
    }

    public class ManagementScope
    {
        public ManagementPath Path { get; set; }
        public ConnectionOptions Options { get; set; }

        public void Connect()
        {
        }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; }
    }

    public class WqlEventQuery : ObjectQuery
    {
        public WqlEventQuery(string queryString) : base(queryString)
        {
        }
    }

    public class ManagementException : Exception
    {
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();

        internal ManagementObject(string caption)
        {
            _properties["Caption"] = caption;
        }

        public object this[string propertyName]
        {
            get { return _properties.TryGetValue(propertyName, out object value) ? value : null; }
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return _objects.GetEnumerator();
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
        }

        public ManagementObjectCollection Get()
        {
            return new ManagementObjectCollection(SerialPorts.Names()
                .Select(name => new ManagementObject($"Communications Port ({name})")).ToList());
        }

        public void Dispose()
        {
        }
    }

    public class EventArrivedEventArgs : EventArgs
    {
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class ManagementEventWatcher : IDisposable
    {
        private Timer _timer;
        private string _lastNames;

        public event EventArrivedEventHandler EventArrived;

        public ManagementEventWatcher(WqlEventQuery query)
        {
        }

        /// <summary>
        /// Looks at the working folder twice a second; a changed set of ports is a device event.
        /// </summary>
        public void Start()
        {
            _lastNames = string.Join(" ", SerialPorts.Names());
            _timer = new Timer(_ =>
            {
                string names = string.Join(" ", SerialPorts.Names());
                if (names == _lastNames)
                    return;
                _lastNames = names;
                EventArrived?.Invoke(this, new EventArrivedEventArgs());
            }, null, 500, 500);
        }

        public void Stop()
        {
            _timer?.Dispose();
        }

        public void Dispose()
        {
            Stop();
        }
    }

    internal static class SerialPorts
    {
        private static readonly Regex comName = new Regex(@"^COM\d+$");

        public static List<string> Names()
        {
            return Directory.GetFileSystemEntries(Environment.CurrentDirectory)
                .Select(Path.GetFileName).Where(name => comName.IsMatch(name)).OrderBy(name => name).ToList();
        }
    }
}
