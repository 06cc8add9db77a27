/*
 * Wraps either a serial link or a TCP link to a projector behind one Open/Write/Read/Close
 * interface, and the constructor that is called decides which one. Each constructor only stores
 * settings and builds the underlying connection object. Open then opens it: the network path also
 * sends the PIN and accepts the link only on a "Hello" reply. Until Open succeeds, Write does
 * nothing and Read returns an empty string. Every public call locks the same per-instance object,
 * so the status check's query and reply cannot interleave with another thread's command.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Windows;
using mibelia.LogBase;

namespace mibelia
{
    /// <summary>
    /// This class represents an connection using serial port or network communication to Sanyo/Panasonic Projectors. 
    /// </summary>
    public class MIBELIASanyoConnection
    {
        private MIBELIAComConnection _comConnection;
        private string _comPort;
        private int _boudrate;
        private Parity _parity;
        private int _databits;
        private StopBits _stopBits;
        private int _timeout;
        private readonly object _locker = new object();

        private MIBELIANetworkConnection _netConnection;
        private string _ip;
        private int _tcpPort;

        /// <summary>
        /// Every switch in Open, Close, Write and Read branches on this value. The constructors
        /// only ever set 0 or 1, and any other value makes each operation log an error instead.
        /// </summary>
        private int _communicationMethod; // 0 = serial, 1 = network
        public string Peer { get; }
        
        /// <summary>
        /// Gives the serial port name when there is one, otherwise the IP address. The network
        /// constructor never sets _comPort, so for it the IP is returned.
        /// </summary>
        public string port => string.IsNullOrEmpty(_comPort) ? _ip : _comPort;

        /// <summary>
        /// Set by Open and cleared by Close. While false, Write and Read return without any I/O,
        /// and the status check reports false.
        /// </summary>
        private bool _isConnected;
        private bool _synced;
        
        Logger logger;

        private string _PIN = "0000";

        /// <summary>
        /// The replies of a projector to the status query "CR0". MIBELIAComConnection's serial
        /// port check accepts the same ones.
        /// </summary>
        internal static readonly string[] StatusReplies = { "80", "00", "40", "20", "10", "28", "88", "24", "04", "21", "81" };

        /// <summary>
        /// Builds the serial connection but does not open it. Open must be called before Write or
        /// Read have any effect.
        /// </summary>
        public MIBELIASanyoConnection(Logger extlogger, string comPort, int timeout = 3000, bool synced = true, int boudrate = 19200, Parity parity = Parity.None, int databits = 8, StopBits stopbits = StopBits.One)
        {
            lock (_locker)
            {
                logger = extlogger;
                Peer = comPort;
                _comPort = comPort;
                _synced = synced;
                _boudrate = boudrate;
                _parity = parity;
                _databits = databits;
                _stopBits = stopbits;
                _timeout = timeout;
                _communicationMethod = 0;
                _comConnection = new MIBELIAComConnection(_comPort, _boudrate, logger, _timeout, _parity, _databits, stopbits);
                _isConnected = false;
                logger.Info($"   + using port {_comPort}\n");
            }
        }

        /// <summary>
        /// Builds the network connection object without connecting. An empty pin leaves the default
        /// _PIN in place.
        /// </summary>
        public MIBELIASanyoConnection(Logger extlogger, int tcpPort, string ip, bool synced = true, string pin = "")
        {
            lock (_locker)
            {
                logger = extlogger;
                Peer = ip;
                _ip = ip;
                _tcpPort = tcpPort;
                _synced = synced;
                _communicationMethod = 1;
                _netConnection = new MIBELIANetworkConnection(_ip, _tcpPort);
                _isConnected = false;
                // Without a configured PIN the connection keeps its own.
                if (!string.IsNullOrEmpty(pin))
                    _PIN = pin;
            }
        }


        /// <summary>
        /// If the object is collected while still marked connected, the underlying link is closed
        /// here.
        /// </summary>
        ~MIBELIASanyoConnection()
        {
            if (this == null)
                return;

            if (_isConnected)
                Close();
        }

        public void Open()
        {
            lock (_locker)
            {
                if (this == null)
                    return;

                if (_isConnected)
                    return;

                switch (_communicationMethod)
                {
                    case 0:
                            _comConnection.Open();
                            _isConnected = true;
                        break;

                    case 1:
                        _netConnection.Connect(1);
                        // The projector's first message is read and discarded, so the Read after
                        // the PIN is the reply that gets checked.
                        string result = _netConnection.Read();
                        _netConnection.Write($"{_PIN}\r\n");
                        result = _netConnection.Read();
                        // If the reply lacks "Hello", _isConnected stays false. Later Write and
                        // Read calls then do nothing, and Close returns early.
                        if (result.Contains("Hello"))
                            _isConnected = true;
                        break;

                    default:
                        logger.Error($"Error connecting to Sanyo/Panasonic/Canon projector due to wrong CommunicationMethod.\n");
                        break;

                }
            }
        }

        public void Close()
        {
            lock (_locker)
            {
                if (this == null)
                    return;

                if (!_isConnected)
                    return;

                switch (_communicationMethod)
                {
                    case 0:
                            _comConnection.Close();
                        break;

                    case 1:
                        _netConnection.Disconnect();
                        break;

                    default:
                        logger.Error($"Error disconnecting from Sanyo/Panasonic/Canon projector due to wrong CommunicationMethod.\n");
                        break;
                }
                // The flag is cleared even in the default branch, so a later Open tries again from
                // scratch.
                _isConnected = false;
            }
        }



        /// <summary>
        /// The lock is reentrant for the same thread, so the nested Write and Read calls do not
        /// block, and the query/reply pair stays atomic. For example, a reply "00\r" is read as
        /// "00", which is in StatusReplies, so the method returns true. A timeout gives "" and
        /// false.
        /// </summary>
        public bool CheckIfConnectedToSanyo()
        {
            lock (_locker)
            {
                if (this == null)
                    return false;

                if (!_isConnected)
                    return false;

                Write("CR0");
                string result = Read();

                return StatusReplies.Contains(result);
            }
        }

        public void Write(string command)
        {
            lock (_locker)
            {
                if (this == null)
                    return;

                if (!_isConnected)
                    return;

                // Example: "CR0" is sent as "CR0\r". A command that already ends in CR is sent
                // unchanged.
                if (!command.EndsWith("\r"))
                    command += "\r";

                switch (_communicationMethod)
                {
                    case 0:
                            _comConnection.Write(command);
                        break;

                    case 1:
                        _netConnection.Write(command);
                        break;

                    default:
                        logger.Error($"Error writing to Sanyo/Panasonic/Canon projector due to wrong CommunicationMethod.\n");
                        break;

                }
            }
        }

        public string Read()
        {
            string result = string.Empty;

            lock (_locker)
            {
                if (this == null)
                    return result;

                if (!_isConnected)
                    return result;

                try
                {
                    switch (_communicationMethod)
                    {
                        case 0:
                                result += _comConnection.ReadTo("\r");
                            break;

                        case 1:
                            result += _netConnection.Read();
                            break;

                        default:
                            logger.Error($"Error reading from Sanyo/Panasonic/Canon projector due to wrong CommunicationMethod.\n");
                            break;
                    }

                    // TrimEnd removes every trailing CR, so "00\r\r" becomes "00".
                    if (result.EndsWith("\r"))
                        result = result.TrimEnd('\r');
                }
                catch (Exception)
                {
                    // Any read failure, such as a timeout, is returned as an empty string. The
                    // caller cannot tell this apart from an empty reply.
                    result = string.Empty;
                }
            }

            return result;
        }

    }

}
