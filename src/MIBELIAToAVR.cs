/*
 * Relays commands arriving over TCP to every serial AVR connection at once and gathers their
 * replies. The constructor takes the port list from the configuration: fixed ports for method 1,
 * autodetected ports for method 2, none otherwise. It builds unopened connections and starts a
 * TcpServer whose handler calls processCommand and then getAnswers. Connect must be called to open
 * the initial connections, while UpdateAVRPortList opens the ports it adds. processCommand maps
 * one-byte codes to text commands and starts one thread per connection. Two barriers make those
 * threads write together and finish together, and each thread adds its (port, reply) pair to
 * _answers under the static lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using mibelia.LogBase;

namespace mibelia
{
    /// <summary>
    /// This class controls a daisy chain of mibelia-compatible AVR-Projectors (e.g. VRWall).
    /// </summary>
    class MIBELIAToAVR
    {
        private int _communicationMethod;

        /// <summary>
        /// Remains null when the module is disabled, because only methods 1 and 2 assign it.
        /// </summary>
        private List<string> _currentAVRPorts;

        private int _portSpeed;
        private int _timeout;

        // Empty while the AVR communication module is disabled.
        private List<MIBELIAComConnection> _connections = new List<MIBELIAComConnection>();
        /// <summary>
        /// These are static, so every instance shares them. processCommand recreates them for each
        /// command, sized to the current connection count.
        /// </summary>
        private static Barrier _barrierStart;
        private static Barrier _barrierEnd;
        
        Logger logger;
        private string _localIP;
        private int _localTCPPort;
        private TcpServer _tcpServer;
        private TCPHandler _tcpHandler;

        /// <summary>
        /// Creates one unopened connection per port and enables barrier synchronisation, which
        /// nothing else turns on.
        /// </summary>
        private void setupConnections()
        {
            lock (_locker)
            {
                _connections = new List<MIBELIAComConnection>();

                for (int i = 0; i < _currentAVRPorts.Count; i++)
                    _connections.Add(new MIBELIAComConnection(_currentAVRPorts[i], _portSpeed, logger, _timeout));

                _syncOnBarriers = true;
            }
        }

        public MIBELIAToAVR(MIBELIAConfiguration mibeliaConfig, Logger extlogger)
        {
            logger = extlogger;

            _portSpeed = mibeliaConfig.AVRPortSpeed;
            _timeout = mibeliaConfig.AVRTimeOut;

            _communicationMethod = mibeliaConfig.AVRCommunicationMethod;

            _localIP = mibeliaConfig.LocalIP;
            _localTCPPort = mibeliaConfig.LocalArduinoPort;

            switch (_communicationMethod)
            {
                case 1:
                case 2:
                    logger.Info("Initializing the AVR communication to VRWall projectors ...\n");

                    if (_communicationMethod == 1)
                    {
                        // Method = 1: We have an AVR system which is permanently connected via USB (or other serial ports) to the PC

                        _currentAVRPorts = new List<string>(mibeliaConfig.AVRPorts);
                        logger.Info("\tAVRCommunicationMethod = 1 --> using AVR port(s) from config file: ", _currentAVRPorts);
                        setupConnections();
                        logger.Info("Initializing the AVR communication to VRWall projectors is complete.\n");
                    }
                    else
                    {
                        // Method = 2: Autodetect port(s) of AVR and open Serial connection

                        _currentAVRPorts = new List<string>(mibeliaConfig.DynamicAVRPorts);
                        logger.Info("\tAVRCommunication Method = 2 --> using autodetected AVR port(s): ", _currentAVRPorts);

                        setupConnections();
                        logger.Info("Initializing the AVR communication to VRWall projectors is complete.\n");
                    }
                    break;

                default:
                    // No Method specified --> No AVR available
                    logger.Error("The AVR communication module is disabled.\n");
                    break;
            }

            _tcpHandler = new TCPHandler();
            // The handler receives processCommand and getAnswers as delegates. If the server
            // cannot start, Stop aborts the workers, closes the connections and stops the server.
            _tcpServer = new TcpServer(_tcpHandler, _localIP, _localTCPPort, 1, processCommand, getAnswers, logger);
            if (!_tcpServer.Start())
                Stop();
        }

        public void Stop()
        {
            foreach (var thread in threadList)
                thread.Abort();

            foreach (var conn in _connections)
                conn.Close();

            _tcpServer.Stop();
        }

        ~MIBELIAToAVR()
        { }

        /// <summary>
        /// This lock is static, so it is shared by every instance. It guards the connection list,
        /// _answers and the per-command thread setup.
        /// </summary>
        private static readonly object _locker = new object();

        public void UpdateAVRPortList(List<string> newPortList)
        {
            // Ports added here are opened at once, unlike those created by setupConnections.
            lock (_locker)
                updatePortList(_currentAVRPorts, _connections, newPortList, "AVR", portName => new MIBELIAComConnection(portName, _portSpeed, logger, _timeout), logger);
        }

        /// <summary>
        /// Closes and drops the connections of lost ports and opens those of new ones. The caller
        /// holds its lock. MIBELIAToSeemile updates its projector ports with it too.
        /// </summary>
        internal static void updatePortList(List<string> currentPorts, List<MIBELIAComConnection> connections, List<string> newPortList, string device, Func<string, MIBELIAComConnection> newConnection, Logger logger)
        {
            logger.Info("Updating the serial connection(s)\n\t --> current port(s): ", currentPorts);
            logger.Info($"\t --> new autodetected {device} port(s): ", newPortList);

            // Example: with current ports [COM3, COM4] and new ports [COM4, COM5], COM3 is removed
            // here and COM5 is added below.
            List<string> portsToRemove = currentPorts.Except(newPortList).ToList();
            foreach (string portName in portsToRemove)
            {
                logger.Info($"\t - {portName}\n");
                currentPorts.Remove(portName);

                // The last matching index wins, so only one connection is closed for each removed
                // name.
                int idx = -1;
                for (int i = 0; i < connections.Count; i++)
                    if (connections[i].port == portName)
                        idx = i;

                if (idx >= 0)
                {
                    connections[idx].Close();
                    connections.Remove(connections[idx]);
                }
            }

            // This is computed after the removals, so the current list then holds only the
            // surviving ports.
            List<string> portsToAdd = newPortList.Except(currentPorts).ToList();
            foreach (string portName in portsToAdd)
            {
                logger.Info($"\t + {portName}\n");
                currentPorts.Add(portName);
                MIBELIAComConnection connection = newConnection(portName);
                connection.Open();
                connections.Add(connection);
            }
            logger.Info("Updating the serial connection(s) ist complete.\n");
        }

        public void Connect()
        {
            foreach (var item in _connections)
            {
                item.Open();
            }
        }
        public void Disconnect()
        {
            if (threadList.Count > 0)
            {
                foreach (var item in threadList)
                    item.Abort();
            }


            foreach (var conn in _connections)
                conn.Close();
        }

        /// <summary>
        /// Strips any number of trailing CR and LF characters. A null or empty input becomes an
        /// empty string.
        /// </summary>
        private string TrimString(string s)
        {
            if (String.IsNullOrEmpty(s))
                return string.Empty;
            else
            {
                s = s.TrimEnd('\r', '\n');
                return s;
            }
        }
        
        /// <summary>
        /// Body of one worker thread, which runs one command on one connection.
        /// </summary>
        private void processCommandSingle(MIBELIAComConnection conn, string command)
        {
            if ((conn == null) || String.IsNullOrEmpty(command))
                return;

            string res = "ERR";
            string cmdresult = string.Empty;
            try
            {
                cmdresult += $"\t{conn.port}: {command} -->  ";

                // The start barrier has one participant per connection, so no thread writes until
                // every worker has arrived.
                if (_syncOnBarriers)
                    _barrierStart.SignalAndWait();

                command += "\r";
                conn.WriteLine(command);
                res = conn.ReadLine();

                // A reply containing "|" is discarded, and the next line is taken as the answer.
                if (res.Contains("|"))
                {
                    res = conn.ReadLine();
                }

                // An empty reply is recorded as "ERR". An exception records nothing, which can
                // leave fewer answers than connections.
                if (String.IsNullOrEmpty(res))
                    res = "ERR";
                else
                    res = TrimString(res);

                cmdresult += $"{res}\n";

                // Every worker thread appends to _answers, so the append is serialised on the
                // shared lock.
                lock (_locker)
                {
                    Tuple<string, string> answer = new Tuple<string, string>(conn.port, res);
                    _answers.Add(answer);
                }
            }
            catch (Exception e)
            {
                cmdresult += $"\tException: {e.Message}\n";
            }
            finally
            {
            }

            logger.Info(cmdresult);

            // The catch block does not rethrow, so every worker reaches the end barrier, even
            // after a failed write or read.
            if (_syncOnBarriers)
                _barrierEnd.SignalAndWait();
        }

        private static List<Thread> threadList = new List<Thread>();

        /// <summary>
        /// Polls for exit once per second. WaitForExit is checked before the counter, so the loop
        /// makes up to 31 one-second waits before it kills a process that is still running.
        /// </summary>
        private void StartProcess(string fn, string args)
        {
            if (File.Exists(fn))
            {
                Process p = new Process();
                p.StartInfo.FileName = fn;
                p.StartInfo.Arguments = args;
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                p.Start();

                int cnt = 0;
                while (!p.WaitForExit(1000) && cnt < 30)
                { cnt++; }
                if (!p.HasExited)
                    p.Kill();
                p.Close();
            }
        }

        private bool _syncOnBarriers = false;
        private List<Tuple<string, string>> _answers = new List<Tuple<string, string>>();

        public void processCommand(string command)
        {
            lock (_locker)
            {
                // Cleared first so that getAnswers returns only the replies to this command.
                _answers.Clear();
                // Example: the input "\x02\r" trims to the single character 2 and maps to "get
                // RED". The input "5\r" trims to the character '5' (value 53), which has no case
                // and is sent as "5".
                if (command?.Length > 1)
                    command = TrimString(command);
                if (command?.Length == 1)
                {
                    // Only raw byte values 0 to 12 and the space character (32) are mapped. Any
                    // other single character is sent as it is.
                    switch ((byte)command[0])
                    {
                        case 0:
                        case 32:
                            command = "get ID";
                            break;
                        case 1:
                            command = "get COLORS";
                            break;
                        case 2:
                            command = "get RED";
                            break;
                        case 3:
                            command = "get GREEN";
                            break;
                        case 4:
                            command = "get BLUE";
                            break;
                        case 5:
                            command = "get WHITE";
                            break;
                        case 6:
                            command = "LED on";
                            break;
                        case 7:
                            command = "LED off";
                            break;
                        case 8:
                            command = "LED status";
                            break;
                        case 9:
                            command = "LAMP on";
                            break;
                        case 10:
                            command = "LAMP off";
                            break;
                        case 11:
                            command = "LAMP status";
                            break;
                        case 12:
                            command = "LAMP timer";
                            break;
                        default:
                            break;
                    }
                }
                // A lone CR or LF trims to empty, and the method returns without starting any
                // threads.
                command = TrimString(command);
                if (String.IsNullOrEmpty(command))
                    return;

                logger.Info($"Received command: {command}\n");
                
                // The list is replaced for each command, so Stop and Disconnect abort only the
                // latest command's threads.
                threadList = new List<Thread>();

                _barrierStart = new Barrier(_connections.Count);
                _barrierEnd = new Barrier(_connections.Count);

                int cnt = 0;
                // Execute the Arduino commands
                foreach (var item in _connections)
                {
                    try
                    {
                        MIBELIAComConnection conn = item;
                        // The local copy gives each lambda its own connection instead of the loop
                        // variable.
                        Thread thread = new Thread(() => processCommandSingle(conn, command));
                        threadList.Add(thread);
                        threadList[cnt].Start();
                        cnt++;
                    }
                    catch (Exception e)
                    {
                        logger.Error($"FAILED with {item.port}: ", e.Message);
                    }
                }

            }

            // The join happens outside the lock because the workers need _locker to add their
            // answers. Joining while holding it would block them forever.
            foreach (var item in threadList)
                item.Join();
        }

        /// <summary>
        /// Returns the live shared list, not a copy, and the next processCommand clears it.
        /// </summary>
        public List<Tuple<string, string>> getAnswers()
        {
            return _answers;
        }


        class TCPHandler : TcpConnectionHandler
        {
            private int _bufferSize = 1024;
            private string _receivedStr;
            private List<string> _answers;

            /// <summary>
            /// Returns a new handler with empty state rather than copying this one's buffer.
            /// </summary>
            public override Object Clone()
            {
                return new TCPHandler();
            }

            public override void OnAcceptConnection(TCPConnectionState conn)
            {
                // Resets the receive buffer for each accepted connection.
                _answers = new List<string>();
                _receivedStr = "";
            }

            /// <summary>
            /// Reads everything currently available into _receivedStr and acts as soon as a command
            /// looks complete. For example, the single byte 0x03 runs "get GREEN", and "LED on\r\n"
            /// runs "LED on".
            /// </summary>
            public override void OnReceiveData(TCPConnectionState conn, processCommandDelegate processFunc, getAnswersDelegate getAnswersFunc, Logger extlogger)
            {
                byte[] bytes = new byte[_bufferSize];
                while (conn.AvailableData > 0)
                {
                    int bytesRead = conn.Read(bytes, 0, _bufferSize);
                    if (bytesRead > 0)
                    {
                        _receivedStr += Encoding.UTF8.GetString(bytes, 0, bytesRead);
                        // A buffer of exactly one character is processed without any line end,
                        // which lets the one-byte codes through. Longer text waits for a CR or LF.
                        if ((_receivedStr.Length == 1) || (_receivedStr.IndexOf("\r") >= 0) ||  (_receivedStr.IndexOf("\n") >= 0))
                        {
                            processFunc(_receivedStr);
                            List<System.Tuple<string, string>> answers = getAnswersFunc();
                            // When there are no answers, nothing is written back to the client.
                            if (answers.Count > 0)
                            {
                                try
                                {
                                    extlogger.Info($"sending {answers.Count} answers: ");
                                    // The reply is the answer count in decimal, then "port:reply "
                                    // for each answer, then LF and CR. For example, two answers
                                    // give "2COM3:OK COM4:ERR \n\r".
                                    byte count = (byte)answers.Count;
                                    conn.Write(Encoding.UTF8.GetBytes(count.ToString()), 0, count.ToString().Length);
                                    foreach (var answer in answers)
                                    {
                                        string s = $"{answer.Item1}:{answer.Item2} ";
                                        extlogger.Info(s);
                                        byte[] bs = Encoding.UTF8.GetBytes(s);
                                        conn.Write(bs, 0, bs.Length);
                                    }
                                    extlogger.Info($"\n");
                                    conn.WriteByte((byte)'\n');
                                    conn.WriteByte((byte)'\r');
                                }
                                catch (Exception e)
                                {
                                    extlogger.Error($"TCP server is unable to write to stream {conn._server.LocalIPAddress}:{conn._server.LocalPort} --> {e.Message}\n");
                                }
                            }
                            // Cleared once the command is processed: a command without its line
                            // end yet waits for the rest of it.
                            _receivedStr = "";
                        }
                    }
                    else
                        conn.EndConnection();
                }
            }

            public override void OnDropConnection(TCPConnectionState conn)
            {

            }
        }
    }
}
