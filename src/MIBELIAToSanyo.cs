using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Diagnostics;

using Snake;
using mibelia.LogBase;

namespace mibelia
{
    /// <summary>
    /// Fans each client command out to one thread per projector connection and collects (port,
    /// answer) pairs for the TCP server to send back.
    /// </summary>
    public class MIBELIAToSanyo
    {
        // list of ports that are (still) a Beamer in current 'communicationWithBeamers'
        private List<string> _currentBeamerSerialPorts;

        // one connection per projector (serial port or IP); none while the module is disabled
        private List<MIBELIASanyoConnection> _connections = new List<MIBELIASanyoConnection>();

        // connecting to different serial ports via a barriers seems to speed up the connection
        private bool _syncOnBarriers;

        /// <summary>
        /// Both barriers are recreated for every command with one participant per connection. Each
        /// thread signals them once per command, so all projectors step through a command sequence
        /// in lockstep.
        /// </summary>
        static private System.Threading.Barrier _barrierStart;
        static private System.Threading.Barrier _barrierEnd;

        // Thread synch object.
        static private readonly Object _locker = new Object();

        // Reference to the logs
        private Logger logger;

        // Server for client messages
        private TcpServer _tcpServer;
        private TCPHandler _tcpHandler;

        // MIBELIA Configuration
        private MIBELIAConfiguration _mibeliaConfig;

        // Thread pool
        static private List<Thread> threadList = new List<Thread>();

        /// <summary>
        /// Builds one serial connection for every current projector port
        /// </summary>
        private void setupConnections()
        {
            lock(_locker)
            {
                _connections = new List<MIBELIASanyoConnection>();
                
                foreach (string port in _currentBeamerSerialPorts) 
                    _connections.Add(new MIBELIASanyoConnection(logger, port, 5000, true, _mibeliaConfig.SerialSpeed, Parity.None, 8, StopBits.One));
                
                _syncOnBarriers = true;
            }
        }

        // a list of the current answer Tuples
        private List<Tuple<string, string>> _answers = new List<Tuple<string, string>>();

        public MIBELIAToSanyo(MIBELIAConfiguration mibeliaConfig, Logger extlogger)
        {
            logger = extlogger;

            _mibeliaConfig = mibeliaConfig;

            // 0 uses autodetected serial ports. 1 and 2 use IP, and only 2 synchronises on
            // barriers. Any other value leaves _connections empty, but the TCP server is still
            // started.
            switch (_mibeliaConfig.CommunicationMethod)
            {
                case 0:
                    logger.Info("Initializing the communication to VRWall projectors ...\n");
                    _currentBeamerSerialPorts = new List<string>(mibeliaConfig.DynamicBeamerSerialPorts);
                    logger.Info($"\tCyrotixCommunication Method = 1 --> using autodetected projector port(s): ");
                    setupConnections();
                    logger.Info("Initializing the communication to VRWall projectors is complete.\n");
                    _syncOnBarriers = true;
                    break;

                case 1:
                case 2:
                    logger.Info("Initializing the IP communication to VRWall version 1 projectors...\n");
                    _connections = new List<MIBELIASanyoConnection>();
                    foreach (string beamerIP in mibeliaConfig.BeamerIPs) _connections.Add(new MIBELIASanyoConnection(logger, _mibeliaConfig.BeamerTCPPort, beamerIP, true, _mibeliaConfig.Pin));

                    _syncOnBarriers = false;

                    if (_mibeliaConfig.CommunicationMethod == 1) _syncOnBarriers = false;
                    else _syncOnBarriers = true;

                    logger.Info("Initializing the communication to VRWall projectors is complete.\n");
                    break;

                default:
                    logger.Info("The projector communication module is disabled.\n");
                    break;
            }

            _tcpHandler = new TCPHandler();
            _tcpServer = new TcpServer(_tcpHandler, _mibeliaConfig.LocalIP, _mibeliaConfig.LocalPort, 1, processCommand, getAnswers, logger);
            
            // If the server cannot start, Stop also aborts threads and closes connections.
            if (!_tcpServer.Start()) Stop();
        }

        public void Stop()
        {
            foreach (Thread thread in threadList) thread.Abort();
            foreach (MIBELIASanyoConnection conn in _connections) conn.Close();
            _tcpServer.Stop();
        }

        ~MIBELIAToSanyo()
        {

        }

        /// <summary>
        /// Closes connections whose port is gone and opens connections for new ports, holding
        /// _locker so no command batch sees a half-updated list. Except yields distinct ports, so a
        /// duplicate in newPortList is added once.
        /// </summary>
        public void UpdateSanyoPortList(List<string> newPortList)
        {
            lock (_locker)
            {
                logger.Info("Updating the serial connection(s)\n\t --> current port(s): ", _currentBeamerSerialPorts);
                logger.Info("\t --> new autodetected projector port(s): ", newPortList);

                // iterate over the list that is to be deleted
                List<string> deletePorts = _currentBeamerSerialPorts.Except(newPortList).ToList();
                foreach (string port in deletePorts) {
                    logger.Info($"\t - {port}\n");
                    _currentBeamerSerialPorts.Remove(port);
                    int remove = -1;
                    for(int i = 0; i < _connections.Count; i++)
                    {
                        // If several connections share the port, only the last one found is closed
                        // and removed.
                        if (_connections[i].port == port) remove = i;
                    }
                    if (remove >= 0)
                    {
                        _connections[remove].Close();
                        _connections.Remove(_connections[remove]);
                    }
                }

                List<string> addPorts = newPortList.Except(_currentBeamerSerialPorts).ToList();
                foreach (string port in addPorts) {
                    logger.Info($"\t + {port}\n");
                    _currentBeamerSerialPorts.Add(port);
                    MIBELIASanyoConnection newConnection = new MIBELIASanyoConnection(logger, port, 5000, true, _mibeliaConfig.SerialSpeed, Parity.None, 8, StopBits.One);
                    newConnection.Open();
                    _connections.Add(newConnection);
                }

                logger.Info("Updating the serial connection(s) ist complete.\n");
            }
        }

        /// <summary>
        /// Opens all connections to the beamers
        /// </summary>
        public void Connect()
        {
            foreach (MIBELIASanyoConnection conn in _connections) conn.Open();
        }

        public void Disconnect()
        {
            if (threadList.Count > 0)
            {
                foreach (Thread thread in threadList) thread.Abort();
            }
            foreach (MIBELIASanyoConnection conn in _connections) conn.Close();
        }

        private static string TrimNewLine(string s)
        {
            if (string.IsNullOrEmpty(s)) return String.Empty;
            s = s.Trim(new char[] { '\r', '\n' });
            return s;
        }
        private string TrimAnswer(string s)
        {
            s = TrimNewLine(s);
            if (string.IsNullOrEmpty(s)) return String.Empty;
            s = s.TrimEnd(new char[] { '\r', '\n' });
            return s;
        }

        /// <summary>
    	/// Called in multithreaded context, one thread per connection.
    	/// It will iterate over all commands inside the received string. Each command is handled by processSingleCommandSingleConnection
    	/// </summary>
        private void processCommandSequenceSingle(MIBELIASanyoConnection conn, string commandSequence)
        {
            // Splitting on single spaces yields empty items for repeated spaces; those are skipped
            // below.
            if ((conn == null) || string.IsNullOrEmpty(commandSequence)) return;

            try
            {
                char[] delimiters = { ' ' };
                string[] commands = commandSequence.Split(delimiters);

                foreach (string command in commands)
                {
                    if (!String.IsNullOrEmpty(command))
                    {
                        processSingleCommandSingleConnection(conn, command);
                    }
                }
            }
            catch (Exception ex)
            {
                // A connection that fails here, such as a port that does not open, leaves the
                // barriers, so the other connections' threads go on, and answers ERR.
                logger.Error($"\t{conn.port}: Exception: {ex.Message}\n");
                if (_syncOnBarriers)
                {
                    // Removing this thread from both barriers keeps the remaining threads from
                    // waiting on it forever.
                    _barrierStart.RemoveParticipant();
                    _barrierEnd.RemoveParticipant();
                }
                lock (_locker)
                    _answers.Add(new Tuple<string, string>(conn.port, "ERR"));
            }
        }

        /// <summary>
    	/// Sends a single command to the projector of the given connection and stores its answer
    	/// </summary>
        private void processSingleCommandSingleConnection(MIBELIASanyoConnection conn, string command)
        {
            if ((conn == null) || string.IsNullOrEmpty(command)) return;

            // The connection is open only for the duration of one command and is closed again in
            // finally.
            conn.Open();
            string answer = "ERR";
            string log = string.Empty;

            try {

                log += $"\t{conn.port}: {command} -->  ";

                // Waiting here for every connection's thread means the write goes out to all
                // projectors at about the same time.
                if (_syncOnBarriers) _barrierStart.SignalAndWait();

                if (!command.EndsWith("\r\n")) command += "\r\n";

                conn.Write(command);
                answer = conn.Read();
                // A read that returns nothing is reported as "ERR", just like a failure.
                if (string.IsNullOrEmpty(answer)) answer = "ERR";
                else answer = TrimAnswer(answer);

                log += $"{answer}\n";
            }
            catch (Exception ex)
            {
                log += $"\tException: {ex.Message}\n";
            }
            finally
            {
                // An answer is always recorded, staying "ERR" if an exception came before the
                // read. processCommand holds _locker until every thread has started, so this
                // blocks until then.
                lock (_locker)
                {
                    Tuple<string, string> current = new Tuple<string, string>(conn.port, answer);
                    _answers.Add(current);
                }
                conn.Close();
            }

            logger.Info(log);

            // Because the try above catches everything, every thread reaches the end barrier and
            // the batch finishes together.
            if (_syncOnBarriers)  _barrierEnd.SignalAndWait();
        }

        /// <summary>
        /// Does nothing if the file is missing. Otherwise it polls in 1 s steps, up to 31 calls
        /// (about 31 seconds), then kills the process if it is still running.
        /// </summary>
        private void StartProcess( string fn, string args)
        {
            if (File.Exists(fn) == true)
            {
                Process process = new Process();
                process.StartInfo.FileName = fn;
                process.StartInfo.Arguments = args;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;


                process.Start();

                int count = 0;
                while (!process.WaitForExit(1000) && count < 30) count++;

                if (!process.HasExited) process.Kill();
                process.Close();
            }
        }

        /// <summary>
        /// Reads a show controller's string. One code byte stands for a configured command list,
        /// whose commands are joined with " " as MainWindow does; any other string holds commands
        /// separated by spaces, and its closing "!" is the terminator, not part of a command.
        /// MIBELIAToSeemile reads its strings the same way.
        /// </summary>
        internal static string clientCommands(MIBELIAConfiguration config, string command)
        {
            // A code byte is looked up before trimming, since 10 and 13 are LF and CR.
            switch (command?.Length == 1 ? (byte)command[0] : -1)
            {
                case 0: return string.Join(" ", config.CmdsPOWERON);
                case 1: return string.Join(" ", config.CmdsPOWEROFF);
                case 2: break;
                case 4: return string.Join(" ", config.CmdsHDMI);
                case 12: return string.Join(" ", config.CmdsBLANK);
                case 13: return string.Join(" ", config.CmdsUNBLANK);
                case 14: return string.Join(" ", config.CmdsPOWEROFF);
                case 18: return string.Join(" ", config.CmdsIMAGEREAL);
                case 60: return string.Join(" ", config.CmdsSTATUSREAD);
                case 160: return string.Join(" ", config.CmdsLAMPMODENORMAL);
                case 170: return string.Join(" ", config.Cmds3DON);
                case 171: return string.Join(" ", config.Cmds3DNVIDIA);
                case 172: return string.Join(" ", config.Cmds3DOFF);
                case 200: return string.Join(" ", config.CmdsMONODYNAMIC);
                case 201: return string.Join(" ", config.CmdsSTEREOREAL);
                case 202: return string.Join(" ", config.CmdsSTEREODYNAMIC);
                case 203: return string.Join(" ", config.CmdsMONOREAL);
                case 204: break;
            }
            command = TrimNewLine(command);
            // Example: "PWR ON!\r\n" becomes "PWR ON". A one-character string, such as code 2 or
            // 204, is returned unchanged. Null becomes an empty string, which processCommand
            // ignores.
            return command.Length != 1 ? command.TrimEnd('!') : command;
        }

        /// <summary>
    	/// This fuction will be called by the client. Each command will be raised to a number of threads, which then call the fuction
    	/// processCommandSequenceSingle(MIBELIASanyoConnection, string commandSequence) for the actual handling of the command
    	/// </summary>
        public void processCommand(string command)
        {
            // The threads are started under the lock, but Join happens after it is released.
            // Joining inside would deadlock, because each thread needs _locker to store its
            // answer.
            lock (_locker)
            {
                _answers.Clear();

                command = clientCommands(_mibeliaConfig, command);
                if (String.IsNullOrEmpty(command)) return;

                logger.Info($"Received command: {command}\n");

                // Replacing the list means Stop and Disconnect abort only the threads of the
                // latest batch.
                threadList = new List<Thread>();
                // With no connections, the barriers have zero participants and no thread is
                // started.
                _barrierStart = new Barrier(_connections.Count);
                _barrierEnd = new Barrier(_connections.Count);

                int i = 0;
                foreach (MIBELIASanyoConnection conn in _connections)
                {
                    try
                    {
                        MIBELIASanyoConnection connCopy = conn;
                        // Start a thread for every command
                        Thread thread = new Thread(() => processCommandSequenceSingle(connCopy, command));
                        threadList.Add(thread);
                        threadList[i].Start();
                        i++;
                    }
                    catch(Exception ex) {
                        logger.Error("FAILED with ");
                        logger.Error($"{conn.port}: Exception: {ex.Message}\n");
                    }
                }

            }

            foreach (Thread thread in threadList) thread.Join();
        }


        /// <summary>
        /// Returns the live list, not a copy; the next processCommand clears it.
        /// </summary>
        public List<Tuple<string, string>> getAnswers()
        {
            return _answers;
        }
        
        /// <summary>
        /// overriden functions of TCPHandlder for the server
        /// </summary>
        internal class TCPHandler : TcpConnectionHandler
        {
            private string _receivedStr;
            private List<string> _answers;
            private int _bufferSize = 1024;

            public override Object Clone()
            {
                return new TCPHandler();
            }

            public override void OnAcceptConnection(TCPConnectionState conn)
            {
                _answers = new List<string>();
                _receivedStr = "";
            }

            /// <summary>
            /// Reads the received data, passes it to the command processing and sends the projector answers back
            /// </summary>
            /// <param name="processFunc">userfunction that parses the received data to a projector command</param>
            /// <param name="getAnswersFunc">userfunctions that gets all the last known states from the projectors</param>
            public override void OnReceiveData(TCPConnectionState conn, processCommandDelegate processFunc, getAnswersDelegate getAnswersFunc, Logger logger)
            {
                byte[] bytes = new byte[_bufferSize];
                while (conn.AvailableData > 0) {
                    int recv = conn.Read(bytes, 0, _bufferSize);
                    if (recv > 0) {
                        _receivedStr += System.Text.Encoding.UTF8.GetString(bytes, 0, recv);
                        // A command is processed when the buffer is exactly one character (a code
                        // byte) or contains "!". Otherwise it keeps accumulating.
                        if ((_receivedStr.Length == 1) || (_receivedStr.IndexOf("!") >= 0))
                        {
                            processFunc(_receivedStr);

                            // processFunc joins all command threads before returning, so every
                            // connection's answer is already in this list.
                            List<Tuple<string, string>> answers = getAnswersFunc();

                            if (answers.Count > 0)
                            {
                                try {
                                    logger.Info($"sending {answers.Count} answers: ");

                                    // The count is sent as decimal text, e.g. 3 answers gives "3".
                                    // Casting to byte wraps counts above 255.
                                    byte count = (byte)answers.Count;
                                    conn.Write(System.Text.Encoding.UTF8.GetBytes(count.ToString()), 0, count.ToString().Length);

                                    foreach (Tuple<string, string> answer in answers)
                                    {
                                        // Each answer goes out as "port:answer " with a trailing
                                        // space.
                                        string log = $"{answer.Item1}:{answer.Item2} ";
                                        logger.Info(log);
                                        byte[] sendArray = System.Text.Encoding.UTF8.GetBytes(log);
                                        conn.Write(sendArray, 0, sendArray.Length);
                                    }
                                    

                                    logger.Info($"\n");
                                    // The reply ends with LF followed by CR, in that order.
                                    conn.WriteByte(0x0a);
                                    conn.WriteByte(0x0d);
                                }
                                catch (Exception ex)
                                {
                                    logger.Error($"TCP server is unable to write to stream {conn._server.LocalIPAddress}:{conn._server.LocalPort} --> {ex.Message}\n");
                                }
                            }

                            // Cleared once the command is processed: a command without its
                            // closing "!" yet waits for the rest of it.
                            _receivedStr = "";
                        }
                    }
                    else conn.EndConnection();
                }
            }

            public override void OnDropConnection(TCPConnectionState conn)
            {
            }
        }
    }
}
