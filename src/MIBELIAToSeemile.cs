using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using mibelia.LogBase;

namespace mibelia
{
    /// <summary>
    /// This class controls the Seemile projectors of the VRWall on their serial ports: the
    /// configured ones (CommunicationMethod 4) or the autodetected ones (CommunicationMethod 5).
    /// </summary>
    public class MIBELIAToSeemile
    {
        // list of ports that are (still) a projector
        private List<string> _currentSeemilePorts;

        // one connection per projector
        private List<MIBELIAComConnection> _connections;

        static private Barrier _barrierStart;
        static private Barrier _barrierEnd;

        // Thread synch object.
        static private readonly Object _locker = new Object();

        // Thread pool
        static private List<Thread> threadList = new List<Thread>();

        // a list of the current answer Tuples
        private List<Tuple<string, string>> _answers = new List<Tuple<string, string>>();

        private Logger logger;
        private MIBELIAConfiguration _mibeliaConfig;

        // Server for client messages
        private TcpServer _tcpServer;

        public MIBELIAToSeemile(MIBELIAConfiguration mibeliaConfig, Logger extlogger)
        {
            logger = extlogger;
            _mibeliaConfig = mibeliaConfig;

            switch (_mibeliaConfig.CommunicationMethod)
            {
                case 4:
                    _currentSeemilePorts = new List<string>(mibeliaConfig.BeamerSerialPorts);
                    logger.Info("\tCommunicationMethod = 4 --> using projector port(s) from config file: ", _currentSeemilePorts);
                    break;

                case 5:
                    _currentSeemilePorts = new List<string>(mibeliaConfig.DynamicBeamerSerialPorts);
                    logger.Info("\tCommunicationMethod = 5 --> using autodetected projector port(s): ", _currentSeemilePorts);
                    break;

                default:
                    _currentSeemilePorts = new List<string>();
                    logger.Info("The projector communication module is disabled.\n");
                    break;
            }
            _connections = _currentSeemilePorts.Select(newConnection).ToList();

            _tcpServer = new TcpServer(new MIBELIAToSanyo.TCPHandler(), _mibeliaConfig.LocalIP, _mibeliaConfig.LocalPort, 1, processCommand, getAnswers, logger);
            if (!_tcpServer.Start())
                Stop();
        }

        private MIBELIAComConnection newConnection(string port)
        {
            return new MIBELIAComConnection(port, _mibeliaConfig.SerialSpeed, logger, _mibeliaConfig.SerialTimeout,
                _mibeliaConfig.SerialParity, _mibeliaConfig.SerialDataBits, _mibeliaConfig.SerialStopBits);
        }

        public int GetConnectionCount
        {
            get { return _connections.Count; }
        }

        /// <summary>
        /// Opens all connections to the projectors
        /// </summary>
        public void Connect()
        {
            foreach (MIBELIAComConnection conn in _connections) conn.Open();
        }

        public void Stop()
        {
            foreach (Thread thread in threadList) thread.Abort();
            foreach (MIBELIAComConnection conn in _connections) conn.Close();
            _tcpServer.Stop();
        }

        public void UpdateSeemilePortList(List<string> newPortList)
        {
            lock (_locker)
                MIBELIAToAVR.updatePortList(_currentSeemilePorts, _connections, newPortList, "projector", newConnection, logger);
        }

        /// <summary>
        /// Called in multithreaded context, one thread per connection: the commands go one by one,
        /// each to all projectors at once.
        /// </summary>
        private void processCommandSequenceSingle(MIBELIAComConnection conn, string commandSequence)
        {
            foreach (string command in commandSequence.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                processSingleCommandSingleConnection(conn, command);
        }

        /// <summary>
        /// Sends one framed command and takes what the projector has answered after CommandDelay ms.
        /// </summary>
        private void processSingleCommandSingleConnection(MIBELIAComConnection conn, string command)
        {
            string answer = "ERR";
            string log = $"\t{conn.port}: {command} -->  ";

            try
            {
                _barrierStart.SignalAndWait();

                conn.Write(MIBELIASerialPortManager.frameSeemileCommand(command, _mibeliaConfig.NewSeemileCommandSet));
                Thread.Sleep(_mibeliaConfig.CommandDelay);
                string reply = conn.ReadExisting().Trim('\r', '\n');
                if (!string.IsNullOrEmpty(reply)) answer = reply;

                log += $"{answer}\n";
            }
            catch (Exception ex)
            {
                log += $"\tException: {ex.Message}\n";
            }

            lock (_locker)
                _answers.Add(new Tuple<string, string>(conn.port, answer));

            logger.Info(log);

            _barrierEnd.SignalAndWait();
        }

        /// <summary>
        /// Called by the client, the control panel and the power sequence. Each connection gets a
        /// thread that sends it every command of the string.
        /// </summary>
        public void processCommand(string command)
        {
            lock (_locker)
            {
                _answers.Clear();

                command = MIBELIAToSanyo.clientCommands(_mibeliaConfig, command);
                if (String.IsNullOrEmpty(command)) return;

                logger.Info($"Received command: {command}\n");

                threadList = new List<Thread>();
                _barrierStart = new Barrier(_connections.Count);
                _barrierEnd = new Barrier(_connections.Count);

                foreach (MIBELIAComConnection conn in _connections)
                {
                    MIBELIAComConnection connCopy = conn;
                    Thread thread = new Thread(() => processCommandSequenceSingle(connCopy, command));
                    threadList.Add(thread);
                    thread.Start();
                }
            }

            foreach (Thread thread in threadList) thread.Join();
        }

        public List<Tuple<string, string>> getAnswers()
        {
            return _answers;
        }
    }
}
