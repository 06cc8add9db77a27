/*
 * Wraps one SerialPort behind a single lock so that opening, closing, timeout changes, writes and
 * reads from different threads run one at a time. The constructor only creates the port; Open
 * applies the stored timeout to both directions and clears the buffers. When a read, write or
 * buffer clear throws, the port is closed before the exception is rethrown, so after a timed-out
 * read the next caller must Open again; while the port is closed, reads return an empty string or
 * -1 and writes do nothing. The check methods probe for a device by sending a query and testing
 * the reply. They open the port for the probe and close it again only if it was closed on entry,
 * and they store the outcome in flags read through the Is...Connection properties.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using mibelia.LogBase;

namespace mibelia {
    public class MIBELIAComConnection
    {
        #region Fields
        // Lock-Object
        private readonly object _locker = new object();

        /// <summary>
        /// Each of these flags is set only by its matching check method and stays false until that
        /// check has run and succeeded.
        /// </summary>
        bool _isAVRConnection = false;
        bool _isSanyoConnection = false;
        bool _isVivitekConnection = false;
        bool _isSeemileConnection = false;
        private SerialPort _port = null;
        /// <summary>
        /// Milliseconds; Open applies this value to both the read and the write timeout each time
        /// it opens the port.
        /// </summary>
        private int _timeOut;
        private Logger logger;

        #endregion

        #region Constructors

        /// <summary>
        /// Only builds the SerialPort with these settings and opens nothing; the defaults give 8
        /// data bits, no parity and one stop bit.
        /// </summary>
        public MIBELIAComConnection(string portName, int baudrate, Logger extlogger, int timeOut,
            Parity par = Parity.None, int dbits = 8, StopBits sbits = StopBits.One)
        {
            try
            {
                logger = extlogger;
                _timeOut = timeOut;

                _port = new SerialPort(portName, baudrate, par, dbits, sbits);


            }
            catch (Exception) { throw; }
        }

        /// <summary>
        /// Closes a port that is still open when the object is finalized; the lock keeps this from
        /// running inside another port operation.
        /// </summary>
        ~MIBELIAComConnection()
        {
            lock (_locker) { if(_port == null) return; if (_port.IsOpen) _port.Close(); }
        }

        #endregion

        #region Public Methods
        public void Open()
        {
            lock (_locker)
            {
                // Opening a port that is already open does nothing, so callers may call Open
                // without checking IsOpen first.
                if (_port.IsOpen) return;
                try
                {
                    _port.Open();
                    // SetTimeouts ignores a closed port, so the timeouts can only be applied here,
                    // after Open has succeeded.
                    SetTimeouts(_timeOut, _timeOut);
                    // Drops bytes left in the driver buffers, so the first read after opening sees
                    // only replies to what is sent from now on.
                    DiscardBuffers();
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }

        /// <summary> Close the Port </summary>
        public void Close()
        {
            lock (_locker)
            {
                if(_port == null) return; 
                if (!_port.IsOpen) return;
                try { _port.Close(); }
                catch (Exception) { throw; }
            }
        }

        /// <summary>
        /// Works only on an open port; on a closed one the values are dropped, and the next Open
        /// applies _timeOut instead.
        /// </summary>
        public void SetTimeouts(int readTimeout, int WriteTimeout)
        {
            lock (_locker)
            {
                if (!_port.IsOpen) return;
                try
                {
                    _port.ReadTimeout = readTimeout;
                    _port.WriteTimeout = WriteTimeout;
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }
        
        /// <summary>
        /// Drives DTR high and then low, and then restores the level it had before.
        /// </summary>
        public void Reset() {
            lock (_locker)
            {

                bool b = _port.DtrEnable;
                _port.DtrEnable = true;
                _port.DtrEnable = false;
                _port.DtrEnable = b;
            }
        }

        /// <summary>
        /// If clearing fails, the port is closed before the exception is rethrown, as in the read
        /// and write methods.
        /// </summary>
        public void DiscardBuffers()
        {
            lock (_locker)
            {
                if (!_port.IsOpen) return;
                try
                {
                    _port.DiscardInBuffer();
                    _port.DiscardOutBuffer();
                }
                catch (Exception)
                {
                    Close();
                    throw;
                }
            }
        }

        public void Write(string message)
        {
            lock (_locker)  {
                if (!_port.IsOpen) return;
                try {
                    _port.Write(message);
                    _port.BaseStream.Flush(); 
                    // Bytes still counted in BytesToWrite after the flush are treated as a failed
                    // write; the throw lands in the catch below, which closes the port and
                    // rethrows.
                    if (_port.BytesToWrite > 0) { 
                            throw new Exception(String.Format("SerPort: Error writing message {0} to port {1}\n", message, _port.PortName));
                    }
                }
                catch (Exception) {
                    Close();
                    throw;
                }
            }                                    
        }

        public void WriteLine(string message)
        {
            lock (_locker)
            {
                if (!_port.IsOpen) return;
                try
                {
                    _port.WriteLine(message);
                    _port.BaseStream.Flush();
                    if (_port.BytesToWrite > 0)
                    {
                            throw new Exception(String.Format("SerPort: Error writing message {0} to port {1}\n", message, _port.PortName));
                    }
                }
                catch (Exception)
                {
                    Close();
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns -1 for a closed port, so 0 still means the port is open with nothing waiting.
        /// </summary>
        public int Available()
        {
            lock (_locker)
            {
                if (!_port.IsOpen) return -1;
                return _port.BytesToRead;
            }
        }

        /// <summary>
        /// Blocks until stopValue arrives or the read timeout runs out; stopValue itself is
        /// consumed and left out of the result.
        /// </summary>
        public string ReadTo(string stopValue)
        {
            lock (_locker)
            {
                if (!_port.IsOpen) return string.Empty;
                try
                {
                    return _port.ReadTo(stopValue);
                }
                catch (Exception)
                {
                    Close();
                    throw;
                }
            }
        }

        /// <summary>
        /// A closed port and an empty line both give an empty string, so the result alone does not
        /// show which case occurred.
        /// </summary>
        public string ReadLine()
        {
            String result = String.Empty;
            lock (_locker) {
                if (_port.IsOpen) {
                    try
                    {
                        result = _port.ReadLine();
                    }
                    catch (Exception)
                    {
                        Close();
                        throw;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns -1 for a closed port, otherwise a byte value from 0 to 255.
        /// </summary>
        public int ReadByte()
        {
            lock (_locker)
            {
                if (!_port.IsOpen) return -1;
                try
                {
                    return _port.ReadByte();
                }
                catch (Exception)
                {
                    Close();
                    throw;
                }
            }
        }

        public string ReadExisting()
        {
            lock (_locker)
            {
                if (!_port.IsOpen) return String.Empty;
                try
                {
                    return _port.ReadExisting();
                }
                catch (Exception)
                {
                    Close();
                    throw;
                }
            }
        }

        public string port {
            get { if (_port != null)
                return _port.PortName; else return string.Empty;}
        }

        public bool IsOpen
        {
            get { if (_port == null ) return false; else return _port.IsOpen; }
        }

        public bool IsAVRConnection
        {
            get { return _isAVRConnection; }
        }

        public bool IsSanyoConnection
        {
            get { return _isSanyoConnection; }
        }
        public bool IsVivitekConnection
        {
            get { return _isVivitekConnection; }
        }

        public bool IsSeemileConnection
        {
            get { return _isSeemileConnection; }
        }

        /// <summary>
        /// The lock is held for the whole probe; C# locks are reentrant, so the nested Open,
        /// WriteLine, ReadLine and Close calls, which lock the same object, do not deadlock.
        /// </summary>
        public void checkForAVRConnection()
        {
            lock (_locker)
            {
                _isAVRConnection = false;

                // Records whether the caller had the port open, so the probe closes it again only
                // if it opened it itself.
                bool openFlag = IsOpen;
                try
                {
                    if (!openFlag )
                    {
                        Open();
                        if (!IsOpen)
                        {
                            // if port wont open then leave isAVRConnection false
                            return;
                        }
                        // A freshly opened board gets 5 s to start up. Then the first ID request
                        // is sent and its reply thrown away, so the boot output does not end up in
                        // the real reply. A read that timed out has closed the port, so it is
                        // opened again for the real request.
                        Thread.Sleep(5000); // wait for avr to be initialized
                        // read the boot message 
                        try { WriteLine("get ID\r"); ReadLine(); } catch (Exception) { Open(); }
                    }

                    // WriteLine appends the port's NewLine, so with the default "\n" the bytes
                    // sent are "get ID\r\n".
                    WriteLine("get ID\r");
                    string receivedID = ReadLine();
                    // A line containing "|" is not taken as the ID, and the next line is read
                    // instead: after "a|b" a following "1234" is the one parsed.
                    if (receivedID.Contains("|")) {
                        receivedID = ReadLine();
                    }
                    // Closing before the parse means that the range check's early return also
                    // leaves the port in the state it had on entry.
                    if (!openFlag) Close();
                    // Int32.Parse tolerates a trailing "\r" as white space but throws on text such
                    // as "12a", which the catch turns into false; "1234" sets the flag, while "0"
                    // or "10001" return with it false.
                    int receivedIntValue = Int32.Parse(receivedID);
                    if (receivedIntValue <= 0 || receivedIntValue > 10000)
                    {
                        // if received value doesnt fit serial number space of 4 digits
                        // value is not expected an leafe isAVRConnection false
                        return;
                    }
                }
                catch (Exception)
                {
                    if (!openFlag) Close();
                    // if an error occures leave isAVRConnection false
                    return;
                }
                _isAVRConnection = true;
            }
        }
        /// <summary>
        /// Sends the status query "CR0" and accepts the status replies that
        /// MIBELIASanyoConnection.CheckIfConnectedToSanyo accepts.
        /// </summary>
        public void checkForSanyoConnection() {
            // No lock is taken here, because checkReply takes it itself.
            _isSanyoConnection = checkReply("CR0\r", reply => MIBELIASanyoConnection.StatusReplies.Contains(reply));
        }
        /// <summary>
        /// A Vivitek projector answers its status query with "P" and the status digit, or "F".
        /// </summary>
        public void checkForVivitekConnection()
        {
            _isVivitekConnection = checkReply("V99G0007\r", reply => reply.StartsWith("P"));
        }
        /// <summary>
        /// Sends query and tests the reply read up to the next CR. A port that was closed on entry
        /// is opened and closed again on every path; any exception, such as a timeout, gives false.
        /// </summary>
        private bool checkReply(string query, Func<string, bool> accept)
        {
            lock (_locker) {
                bool openFlag = IsOpen;
                try {
                    if (!openFlag) {
                        Open();
                        if (!IsOpen)
                            return false;
                    }
                    Write(query);
                    // ReadTo drops the "\r", so accept sees the reply without its terminator.
                    string reply = ReadTo("\r");
                    if (!openFlag) Close();
                    return accept(reply);
                }
                catch (Exception) {
                    if (!openFlag) Close();
                    return false;
                }
            }
        }
        /// <summary>
        /// Unlike the other probes, this one waits for no terminator: it accepts any text received
        /// within 100 ms that contains "pow" or "PWR".
        /// </summary>
        public void checkForSeemileConnection(string command)
        {
            lock (_locker) {
                _isSeemileConnection = false;
                bool openFlag = IsOpen;
                try {
                    if (!openFlag) {
                        Open(); // open port
                        if (!IsOpen) {
                            // if port open fails then leave isSeemileConnection false
                            return;
                        }
                    }
                    Write(command);
                    // This fixed pause is the whole reply window, because ReadExisting does not
                    // block; a reply that arrives later counts as no reply.
                    Thread.Sleep(100);
                    string receivedBytes = ReadExisting();

                    if (!openFlag) Close(); // close port
                    if (!receivedBytes.Contains("pow") && !receivedBytes.Contains("PWR"))
                        return;
                }
                catch (Exception) {
                    if (!openFlag) Close();
                    return;
                }
                _isSeemileConnection = true;
            }
        }
        #endregion
    }
}
