/*
 * Finds which serial ports have an AVR or a Seemile, Sanyo or Vivitek projector attached, and
 * keeps one list of active ports per device type. Each time the SerialPortManager reports a change
 * in the OS port list, SerPortsHaveChanged copies that list under a static lock. keepKnownPorts
 * then carries over ports that are already classified, and inspectNewPorts probes every remaining
 * port for each device type in turn. Each probe runs one thread per port and joins them all, and a
 * port that answers is taken out of the pool for later probes. When a type's result differs from
 * its active list, that list is replaced and the type's event is raised.
 */
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using mibelia.LogBase;

namespace mibelia
{
    /// <summary>
    /// The MIBELIASerialPortManager is responsible for the discovery of connected compatible hardware like AVRs and projectors.
    /// </summary>
    class MIBELIASerialPortManager
    {
        public List<string> allKnownPorts;
        /// <summary>
        /// Each active list is replaced as a whole when a scan finds a difference; keepKnownPorts
        /// only reads it, so a reference taken earlier keeps its old contents.
        /// </summary>
        public List<string> activeAVRPorts;
        public List<string> activeSanyoPorts;
        public List<string> activeVivitekPorts;
        public List<string> activeSeemilePorts;

        /// <summary>
        /// These hold the connections and threads of the latest labelling pass only; each label
        /// method replaces both lists, and the finalizer aborts whatever threads they still hold.
        /// </summary>
        List<MIBELIAComConnection> labelConnections = new List<MIBELIAComConnection>();
        List<Thread> labelThreads = new List<Thread>();

        SerialPortManager serManager;

        /// <summary>
        /// Only the AVR speed and timeout have their own configuration entries; the three projector
        /// types all copy SerialSpeed and SerialTimeout.
        /// </summary>
        int _AVRPortSpeed;
        int _SanyoPortSpeed;
        int _VivitekPortSpeed;
        int _SeemilePortSpeed;

        int _AVRTimeOut;
        int _SanyoTimeout;
        int _VivitekTimeout;
        int _SeemileTimeout;

        string _powerCheckCommand;

        private Logger logger;

        #region events
        public delegate void AVRListChangedEventhandler(object sender, System.EventArgs e);
        public event AVRListChangedEventhandler AVRChanged;

        public delegate void SanyoListChangedEventhandler(object sender, System.EventArgs e);
        public event SanyoListChangedEventhandler SanyoChanged;

        public delegate void VivitekListChangedEventhandler(object sender, System.EventArgs e);
        public event VivitekListChangedEventhandler VivitekChanged;

        public delegate void SeemileListChangedEventhandler(object sender, System.EventArgs e);
        public event SeemileListChangedEventhandler SeemileChanged;
        #endregion


        /// <summary>
        /// Constructor for the MIBELIASerialPortManager.
        /// </summary>
        /// <param name="mibeliaConfig">MIBELIAConfiguration settings object containing serial port communication settings like speed, timeout, etc.</param>
        /// <param name="extlogger">External logger, which is already executing.</param>
        public MIBELIASerialPortManager(MIBELIAConfiguration mibeliaConfig, Logger extlogger)
        {
            logger = extlogger;
            logger.Info("Initializing SerialPortManager ...\n\n");

            allKnownPorts = new List<string>();
            activeAVRPorts = new List<string>();
            activeSanyoPorts = new List<string>();
            activeVivitekPorts = new List<string>();
            activeSeemilePorts = new List<string>();

            _AVRPortSpeed = mibeliaConfig.AVRPortSpeed;
            _AVRTimeOut = mibeliaConfig.AVRTimeOut;
            _SanyoPortSpeed = mibeliaConfig.SerialSpeed;
            _SanyoTimeout = mibeliaConfig.SerialTimeout;
            _VivitekPortSpeed = mibeliaConfig.SerialSpeed;
            _VivitekTimeout = mibeliaConfig.SerialTimeout;
            _SeemilePortSpeed = mibeliaConfig.SerialSpeed;
            _SeemileTimeout = mibeliaConfig.SerialTimeout;

            // The power-state query is framed once, from the first entry of CmdsGETPOWERSTATE, and
            // labelSeemilePorts sends it as the Seemile probe on every scan.
            _powerCheckCommand = frameSeemileCommand(mibeliaConfig.CmdsGETPOWERSTATE[0], mibeliaConfig.NewSeemileCommandSet);

            serManager = new SerialPortManager();
            // Every change that serManager reports through this event runs a full scan in
            // SerPortsHaveChanged.
            serManager.Changed += new SerManagerChangedEventHandler(SerPortsHaveChanged);
            logger.Info("Initialization of SerialPortManager completed.\n\n");
        }

        /// <summary>
        /// Frames a Seemile command as the projectors take it; MIBELIAToSeemile frames its commands
        /// the same way.
        /// </summary>
        internal static string frameSeemileCommand(string command, int newSeemileCommandSet)
        {
            // With command "PWR" and command set 0, the result is "PWR!", and "PWR!" is returned
            // unchanged; with any other set value it becomes "\r*PWR#\r".
            if (newSeemileCommandSet == 0)
            {
                if (!command.EndsWith("!")) command += "!";
                return command;
            }
            return "\r*" + command + "#\r";
        }

        /// <summary>
        /// Destructor for the MIBELIASerialPortManager object.
        /// </summary>
        ~MIBELIASerialPortManager()
        {
            if (labelThreads.Count > 0)
            {
                for (int i = 0; i < labelThreads.Count; i++)
                {
                    labelThreads[i].Abort();
                }
            }
        }

        /// <summary>
        /// Discovers serial devices.
        /// </summary>
        public void DiscoverSerialDevices()
        {
            serManager.DiscoverSerialDevices();
        }

        #region evenhandler
        void FireAVRChange(System.EventArgs e)
        {
            // An event with no subscribers is null, so invoking it without this check would throw
            // a NullReferenceException.
            if (AVRChanged != null)
                AVRChanged(this, e);
        }

        void FireSanyoChange(System.EventArgs e)
        {
            if (SanyoChanged != null)
                SanyoChanged(this, e);
        }

        void FireVivitekChange(System.EventArgs e)
        {
            if (VivitekChanged != null)
                VivitekChanged(this, e);
        }

        void FireSeemileChange(System.EventArgs e)
        {
            if (SeemileChanged != null)
                SeemileChanged(this, e);
        }
        #endregion

        /// <summary>
        /// Uses ordinal, case-sensitive equality, so "COM3" and "com3" count as different ports.
        /// </summary>
        bool searchInList(List<string> l, string s)
        {
            for (int i = 0; i < l.Count; i++)
                if (l[i] == s) return true;

            return false;

        }

        /// <summary>
        /// Checks types in the order AVR, Sanyo, Vivitek, Seemile; a port found in more than one
        /// active list goes to the first type. For example, OS list [COM1, COM3, COM5] with
        /// activeAVR [COM3] and activeSeemile [COM5, COM7] gives newAVR [COM3] and newSeemile
        /// [COM5], and leaves [COM1] to probe; COM7 is gone from the OS list, so it drops out.
        /// </summary>
        private void keepKnownPorts(ref List<string> newOSPortList, ref List<string> newAVRPortList, ref List<string> newSanyoPortList, ref List<string> newVivitekPortList, ref List<string> newSeemilePortList)
        {
            foreach (string port in newOSPortList)
                if (searchInList(activeAVRPorts, port))
                    newAVRPortList.Add(port);

            // Removal runs in its own loop because removing from newOSPortList while a foreach
            // walks it would throw InvalidOperationException.
            foreach (string port in newAVRPortList)
                newOSPortList.Remove(port);

            foreach (string port in newOSPortList)
                if (searchInList(activeSanyoPorts, port))
                    newSanyoPortList.Add(port);

            foreach (string port in newSanyoPortList)
                newOSPortList.Remove(port);

            foreach (string port in newOSPortList)
                if (searchInList(activeVivitekPorts, port))
                    newVivitekPortList.Add(port);

            foreach (string port in newVivitekPortList)
                newOSPortList.Remove(port);

            foreach (string port in newOSPortList)
                if (searchInList(activeSeemilePorts, port))
                    newSeemilePortList.Add(port);

            foreach (string port in newSeemilePortList)
                newOSPortList.Remove(port);
        }

        /// <summary>
        /// All remaining ports are probed at once, and the Join loop blocks until every probe ends,
        /// so the pass takes about as long as the slowest port.
        /// </summary>
        private void labelAVRPorts(ref List<string> newOSPortList, ref List<string> newAVRPortList)
        {
            labelConnections = new List<MIBELIAComConnection>();
            labelThreads = new List<Thread>();

            foreach (string port in newOSPortList)
            {
                MIBELIAComConnection conn = new MIBELIAComConnection(port, _AVRPortSpeed, logger, _AVRTimeOut, Parity.None, 8, StopBits.One);
                labelConnections.Add(conn);

                logger.Info(string.Format("  --> Checking port {0} for AVR ... \n", port));
                // conn is declared inside the loop body, so each lambda captures its own
                // connection rather than the last one.
                Thread thread = new Thread(() => conn.checkForAVRConnection());
                    labelThreads.Add(thread);
                    thread.Start();
            }

            foreach (Thread t in labelThreads)
                t.Join();

            // Removal is allowed here because the loop walks labelConnections, not newOSPortList.
            foreach (MIBELIAComConnection conn in labelConnections)
                if (conn.IsAVRConnection)
                {
                    newOSPortList.Remove(conn.port);
                    newAVRPortList.Add(conn.port);
                }
        }

        private void labelSanyoPorts(ref List<string> newOSPortList, ref List<string> newSanyoPortList)
        {
            labelConnections = new List<MIBELIAComConnection>();
            labelThreads = new List<Thread>();

            foreach (string port in newOSPortList)
            {
                MIBELIAComConnection conn = new MIBELIAComConnection(port, _SanyoPortSpeed, logger, 1000, Parity.None, 8, StopBits.One);
                labelConnections.Add(conn);

                logger.Info(string.Format("  --> Checking port {0} for Sanyo / Panasonic / Canon ... \n", port));
                Thread thread = new Thread(() => conn.checkForSanyoConnection());
                labelThreads.Add(thread);
                thread.Start();
            }

            foreach (Thread t in labelThreads)
                t.Join();

            foreach (MIBELIAComConnection conn in labelConnections)
                if (conn.IsSanyoConnection)
                {
                    newOSPortList.Remove(conn.port);
                    newSanyoPortList.Add(conn.port);
                }
        }

        private void labelVivitekPorts(ref List<string> newOSPortList, ref List<string> newVivitekPortList)
        {
            labelConnections = new List<MIBELIAComConnection>();
            labelThreads = new List<Thread>();

            foreach (string port in newOSPortList)
            {
                MIBELIAComConnection conn = new MIBELIAComConnection(port, _VivitekPortSpeed, logger, 1000, Parity.None, 8, StopBits.One);
                labelConnections.Add(conn);

                logger.Info(string.Format("  --> Checking port {0} for Vivitek ... \n", port));
                Thread thread = new Thread(() => conn.checkForVivitekConnection());
                labelThreads.Add(thread);
                thread.Start();
            }

            foreach (Thread t in labelThreads)
                t.Join();

            foreach (MIBELIAComConnection conn in labelConnections)
                if (conn.IsVivitekConnection)
                {
                    newOSPortList.Remove(conn.port);
                    newVivitekPortList.Add(conn.port);
                }
        }

        private void labelSeemilePorts(ref List<string> newOSPortList, ref List<string> newSeemilePortList)
        {
            labelConnections = new List<MIBELIAComConnection>();
            labelThreads = new List<Thread>();

            foreach (string port in newOSPortList)
            {
                MIBELIAComConnection conn = new MIBELIAComConnection(port, _SeemilePortSpeed, logger, 500, Parity.None, 8, StopBits.One);
                labelConnections.Add(conn);

                logger.Info(string.Format("  --> Checking port {0} for Seemile ... \n", port));
                // Seemile detection sends the power-state query framed in the constructor.
                Thread thread = new Thread(() => conn.checkForSeemileConnection(_powerCheckCommand));
                labelThreads.Add(thread);
                thread.Start();
            }

            foreach (Thread t in labelThreads)
                t.Join();

            foreach (MIBELIAComConnection conn in labelConnections)
                if (conn.IsSeemileConnection)
                {
                    newOSPortList.Remove(conn.port);
                    newSeemilePortList.Add(conn.port);
                }
        }

        /// <summary>
        /// Except compares the lists as sets, so order and duplicates are ignored: [COM1, COM2]
        /// against [COM2, COM1] is no change. Each difference is logged, with + for a found port
        /// and - for a lost one.
        /// </summary>
        private bool listHasChanged(List<string> oldList, List<string> newList)
        {
            var inOldListButNotInNewList = oldList.Except(newList).ToList();
            var inNewListButNotInOldList = newList.Except(oldList).ToList();
            if (inNewListButNotInOldList.Any() || inOldListButNotInNewList.Any())
            {
                // newly found
                foreach (string p in inNewListButNotInOldList)
                    logger.Info(string.Format("\t + {0}\n", p));

                // lost ports
                foreach (string p in inOldListButNotInNewList)
                    logger.Info(string.Format("\t - {0}\n", p));

                return true;
            }
            else return false;
        }

        /// <summary>
        /// Probes run in the order Seemile, Sanyo, Vivitek, AVR. Each probe removes the ports it
        /// identifies, so a port claimed by an earlier type is never offered to a later one. The
        /// new lists already hold the kept ports, so a port that left the OS list shows up as lost.
        /// </summary>
        private void inspectNewPorts(ref List<string> newOSPortList, ref List<string> newAVRPortList, ref List<string> newSanyoPortList, ref List<string> newVivitekPortList, ref List<string> newSeemilePortList)
        {
            labelSeemilePorts(ref newOSPortList, ref newSeemilePortList);
            if (listHasChanged(activeSeemilePorts, newSeemilePortList))
            {
                // The list is replaced before the event fires, so handlers read the new result.
                activeSeemilePorts = newSeemilePortList;
                FireSeemileChange(System.EventArgs.Empty);
            }

            labelSanyoPorts(ref newOSPortList, ref newSanyoPortList);
            if (listHasChanged(activeSanyoPorts, newSanyoPortList))
            {
                activeSanyoPorts = newSanyoPortList;
                FireSanyoChange(System.EventArgs.Empty);
            }

            labelVivitekPorts(ref newOSPortList, ref newVivitekPortList);
            if (listHasChanged(activeVivitekPorts, newVivitekPortList))
            {
                activeVivitekPorts = newVivitekPortList;
                FireVivitekChange(System.EventArgs.Empty);
            }
            
            labelAVRPorts(ref newOSPortList, ref newAVRPortList);
            if (listHasChanged(activeAVRPorts, newAVRPortList))
            {
                activeAVRPorts = newAVRPortList;
                FireAVRChange(System.EventArgs.Empty);
            }
        }
        /// <summary>
        /// The lock object is static, so scans from every instance are serialized, and an
        /// overlapping change report waits instead of interleaving with a running scan.
        /// </summary>
        static readonly object _locker = new object();
        private void SerPortsHaveChanged(object sender, System.EventArgs e)
        {
            lock (_locker)
            {
                logger.Info("PortManager has detected that the list of hardware serial ports has changed.\n");

                List<string> newOSPortList = new List<string>();
                // Working on a copy lets the scan remove ports without changing serManager's
                // collection.
                foreach (string port in serManager.SerialPorts)
                {
                    newOSPortList.Add(port);
                }
                logger.Info("  --> OS COM ports: ", newOSPortList);

                // The scan is skipped only when the OS reports no ports and none was active
                // before. Otherwise it runs, so ports that are gone leave the active lists.
                if (newOSPortList.Count > 0 || activeAVRPorts.Count + activeSanyoPorts.Count + activeVivitekPorts.Count + activeSeemilePorts.Count > 0)
                {
                    logger.Info("  --> Inspecting the list... \n");
                    try
                    {
                        // we keep all already known ports
                        List<string> newAVRPortList = new List<string>();
                        List<string> newSanyoPortList = new List<string>();
                        List<string> newVivitekPortList = new List<string>();
                        List<string> newSeemilePortList = new List<string>();
                        keepKnownPorts(ref newOSPortList, ref newAVRPortList, ref newSanyoPortList, ref newVivitekPortList, ref newSeemilePortList);

                        // and inspect all new ones
                        inspectNewPorts(ref newOSPortList, ref newAVRPortList, ref newSanyoPortList, ref newVivitekPortList, ref newSeemilePortList);

                    }
                    catch (System.Exception ex)
                    {
                        // An exception stops the rest of the scan. Types already handled keep
                        // their updated lists, later types keep their old ones, and no event fires
                        // for them. The message mentions AVRs, but it covers failures for all four
                        // types.
                        logger.Error(string.Format("  ! Exception while searching for connected AVRs: {0} . \n", ex.Message));
                    }
                }
                logger.Info("Portmanager is ready. \n\n");
            }
        }
    }
}
