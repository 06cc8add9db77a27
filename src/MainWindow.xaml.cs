/*
 * Hosts the tray-backed main window that, after a short delayed start, reads config.cfg and builds
 * the communication objects its numbers select. Methods with fixed ports or addresses start a
 * manager at once. Methods that rely on port discovery attach handlers to one shared serial port
 * manager, and those handlers start or update a manager when the detected ports change. The
 * /VRWall_ON flag hides the window and runs a power-on sequence from a second timer. Menu toggle
 * buttons swap the DataContext between view models that each keep their own log, and the close,
 * exit and shutdown paths call StopServers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace mibelia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Built in initTimerTick, so it stays null until the first timer tick has run.
        /// </summary>
        private MIBELIAConfiguration mibeliaConfig;
        private MIBELIAToAVR mibeliaToAVR;
        private MIBELIAToSanyo mibeliaToSanyo;
        private MIBELIAToSeemile mibeliaToSeemile;
        /// <summary>
        /// Created only when a configured method needs port discovery (communication methods 0, 3
        /// or 5, or AVR discovery). The list-changed handlers read its active port lists.
        /// </summary>
        private MIBELIASerialPortManager serialPortManager;
        private MIBELIASnakeServer mibeliaSnakeServer;
        /// <summary>
        /// One-shot timers with no synchronizing object, so their Elapsed handlers run on a
        /// thread-pool thread and must use the Dispatcher to touch the UI.
        /// </summary>
        private System.Timers.Timer initTimer;
        private System.Timers.Timer powerONTimer;
        /// <summary>
        /// State restored when the window is shown again from the tray.
        /// </summary>
        private WindowState lastWindowState;
        public LogBase.Logger mainLogger;

        public LogBase.Logger LoggerProperty
        {
            get
            {
                return mainLogger;
            }
        }

        /// <summary>
        /// All view models are created with the window, so their loggers exist before startup. The
        /// logger of mainViewModel also serves as mainLogger.
        /// </summary>
        public ViewModels.MainViewModel mainViewModel = new ViewModels.MainViewModel();
        public ViewModels.CommandViewModel commandViewModel = new ViewModels.CommandViewModel();
        public ViewModels.AVRViewModel avrViewModel = new ViewModels.AVRViewModel();
        public ViewModels.SnakeViewModel snakeViewModel = new ViewModels.SnakeViewModel();
        public ViewModels.SerialManagerViewModel serialManagerViewModel = new ViewModels.SerialManagerViewModel();
        public ViewModels.DirectWallControlViewModel directWallControlViewModel = new ViewModels.DirectWallControlViewModel();

        /// <summary>
        /// Width divided by height, kept by OnRenderSizeChanged. The float literal is widened to
        /// double, so the stored value differs slightly from 1.4285.
        /// </summary>
        private double aspect = 1.4285f;

        /// <summary>
        /// Set from /VRWall_ON. It decides whether startup hides the window and schedules
        /// powerONTimerTick.
        /// </summary>
        private static bool powerONMode = false;

        public MainWindow()
        {
            // Set before InitializeComponent so that XAML bindings resolve against mainViewModel
            // as the markup loads.
            DataContext = mainViewModel;
            mainLogger = mainViewModel.logger;
            InitializeComponent();

            // Arguments must match exactly, including case, and unknown ones are ignored.
            string[] args = Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "/VRWall_ON") powerONMode = true;
                if (args[i] == "/Minimized") WindowState = WindowState.Minimized;
            }

            // Defers configuration and hardware setup for 100 ms, so the constructor returns and
            // the window can appear first.
            initTimer = new System.Timers.Timer(100);
            initTimer.Elapsed += new System.Timers.ElapsedEventHandler(initTimerTick);
            initTimer.AutoReset = false;
            initTimer.Enabled = true;
            initTimer.Start();
        }

        ~MainWindow()
        {
        }

        /// <summary>
        /// Runs once, AVRTimeOut plus 500 ms after startup, on a timer thread. The waits below
        /// therefore block that thread rather than the UI.
        /// </summary>
        private void powerONTimerTick(object source, System.Timers.ElapsedEventArgs e)
        {
            powerONTimer.Stop();
            if (powerONMode)
            {
                mainLogger.Info("Powering UP ...\n");
                // The lamp command is sent only when an AVR method is set and an AVR manager
                // exists.
                if (mibeliaConfig.AVRCommunicationMethod > 0 && mibeliaToAVR != null)
                {
                    mibeliaToAVR.processCommand("LAMP on");
                }

                // Joins the configured commands into one space-separated string. An empty list
                // gives an empty string, which is skipped.
                string commands = string.Join(" ", mibeliaConfig.CmdsPOWERON);
                // Only methods 4 and 5 send power-on commands here, and every other method sends
                // nothing.
                switch (mibeliaConfig.CommunicationMethod)
                {
                    case 4:
                    case 5:
                        if (mibeliaToSeemile != null)
                        {
                            if (commands.Length > 0)
                            {
                                mibeliaToSeemile.processCommand(commands);
                            }
                        }
                        break;
                }

                // Second command set, sent after the power-up wait. When it is empty, the wait is
                // skipped entirely.
                commands = string.Join(" ", mibeliaConfig.PowerONCommands);
                if (commands.Length > 0)
                {
                    // The delay is in milliseconds and integer division drops the fraction, so
                    // 7500 is logged as 7.
                    mainLogger.Info(string.Format("Waiting {0}s for PowerUP ...", mibeliaConfig.PowerONDelay / 1000));
                    Thread.Sleep(mibeliaConfig.PowerONDelay);
                    mainLogger.Info(string.Format("OK\n\n"));
                    mainLogger.Info(string.Format("Sending initial commands to projectors\n"));
                    switch (mibeliaConfig.CommunicationMethod)
                    {
                        case 4:
                        case 5:
                            // Null until a projector port has been autodetected.
                            mibeliaToSeemile?.processCommand(commands);
                            mibeliaToSeemile?.getAnswers();
                            break;
                    }
                }
                mainLogger.Info(string.Format("\nThe system is ready.\n\n"));
            }
        }

        /// <summary>
        /// Runs once on a timer thread. Each block keys off CommunicationMethod, and whichever
        /// block needs serialPortManager first creates it; later blocks reuse it.
        /// </summary>
        private void initTimerTick(object source, System.Timers.ElapsedEventArgs e)
        {
            initTimer.Stop();
            // Invoke marshals onto the UI thread, because controls cannot be touched from the
            // timer thread. Checking ButtonMain shows it as the selected page.
            ButtonMain.Dispatcher.Invoke(new Action(() =>
            {
                ButtonMain.Focus();
                ButtonMain.IsChecked = true;
            }));

            // Every later step reads this configuration, and it logs into the main log.
            mibeliaConfig = new MIBELIAConfiguration("config.cfg", mainViewModel.logger);

            // Method 0 relies on discovery: SanyoListChanged creates or updates the manager when
            // ports are found.
            if (mibeliaConfig.CommunicationMethod == 0)
            {
                serialPortManager = new MIBELIASerialPortManager(mibeliaConfig, serialManagerViewModel.logger);
                serialPortManager.SanyoChanged += new MIBELIASerialPortManager.SanyoListChangedEventhandler(SanyoListChanged);
            }

            // Method 3 only logs detected ports through VivitekListChanged, and no projector
            // manager is created.
            if (mibeliaConfig.CommunicationMethod == 3)
            {
                if (serialPortManager == null)
                    serialPortManager = new MIBELIASerialPortManager(mibeliaConfig, serialManagerViewModel.logger);
                serialPortManager.VivitekChanged += new MIBELIASerialPortManager.VivitekListChangedEventhandler(VivitekListChanged);
            }

            // Method 4 uses the configured serial ports and connects immediately, without
            // discovery.
            if (mibeliaConfig.CommunicationMethod == 4)
            {
                mainLogger.Info("Starting the commumication manager using the configured port(s): ", mibeliaConfig.BeamerSerialPorts);
                mibeliaToSeemile = new MIBELIAToSeemile(mibeliaConfig, commandViewModel.logger);
                mibeliaToSeemile.Connect();
                if (mibeliaToSeemile != null)
                    mainLogger.Info("Commumication manager is running.\n\n");
                else
                    mainLogger.Error("Commumication manager startup FAILED!\n\n");
            }

            // Method 5 waits for discovery, so mibeliaToSeemile stays null until
            // SeemileListChanged first runs. This is why later calls use the null-conditional
            // operator.
            if (mibeliaConfig.CommunicationMethod == 5)
            {
                if (serialPortManager == null)
                    serialPortManager = new MIBELIASerialPortManager(mibeliaConfig, serialManagerViewModel.logger);
                serialPortManager.SeemileChanged += new MIBELIASerialPortManager.SeemileListChangedEventhandler(SeemileListChanged);
            }

            // Method 2 addresses projectors by the configured IP addresses.
            if (mibeliaConfig.CommunicationMethod == 2)
            {
                mainLogger.Info("Starting the commumication manager using the configured IP address(es): ", mibeliaConfig.BeamerIPs);
                mibeliaToSanyo = new MIBELIAToSanyo(mibeliaConfig, commandViewModel.logger);
                if (mibeliaToSanyo != null)
                    mainLogger.Info("Commumication manager is running.\n\n");
                else
                    mainLogger.Error("Commumication manager startup FAILED!\n\n)");
            }

            // AVR setup runs only when a local Arduino port is configured. AVR method 1 uses fixed
            // ports; any other value relies on discovery through avrListChanged.
            if (mibeliaConfig.LocalArduinoPort != 0)
            {
                if (mibeliaConfig.AVRCommunicationMethod == 1)
                {
                    mainLogger.Info("Starting the AVR commumication manager using the configured port(s): ", mibeliaConfig.AVRPorts);
                    mibeliaToAVR = new MIBELIAToAVR(mibeliaConfig, avrViewModel.logger);
                    mibeliaToAVR.Connect();
                    if (mibeliaConfig != null)
                        mainLogger.Info("AVR commumication manager is running.\n\n");
                    else
                        mainLogger.Error("AVR commumication manager startup FAILED!\n\n");
                }
                else
                {
                    if (serialPortManager == null)
                        serialPortManager = new MIBELIASerialPortManager(mibeliaConfig, serialManagerViewModel.logger);
                    serialPortManager.AVRChanged += new MIBELIASerialPortManager.AVRListChangedEventhandler(avrListChanged);
                }
            }

            // This runs after every handler is attached, so ports found during discovery reach
            // them.
            if (serialPortManager != null)
            {
                mainLogger.Info("Starting the Serial Port Manager ... OK\n");
                mainLogger.Info("Detecting hardware serial ports ... \n\n");
                serialPortManager.DiscoverSerialDevices();
            }

            // A port of 0 disables the snake server. A failed CreateServer only logs, and startup
            // carries on.
            if (mibeliaConfig.SnakeServerPort != 0)
            {
                mibeliaSnakeServer = new MIBELIASnakeServer();
                mibeliaSnakeServer.snakeViewModel = snakeViewModel;
                mainLogger.Info("Starting the Snake Server ... ");
                if (mibeliaSnakeServer.CreateServer(mibeliaConfig.LocalIP, mibeliaConfig.SnakeServerPort))
                {
                    mainLogger.Info(" OK \n");
                    mibeliaSnakeServer.Start();
                }
                else
                    mainLogger.Info("FAIL :-( \n");
            }

            directWallControlViewModel.MIBELIAConfig = mibeliaConfig;
            directWallControlViewModel.mibeliaToSeemile = mibeliaToSeemile;

            // Power-on waits AVRTimeOut plus 500 ms; for example, 3000 gives a 3.5 s one-shot.
            // Hide goes through BeginInvoke because this code runs off the UI thread.
            if (powerONMode)
            {
                mainLogger.Info(string.Format("Booting the VRWall projectors in {0} seconds.\n\n", mibeliaConfig.AVRTimeOut / 1000));
                powerONTimer = new System.Timers.Timer(mibeliaConfig.AVRTimeOut + 500);
                powerONTimer.Elapsed += new System.Timers.ElapsedEventHandler(powerONTimerTick);
                powerONTimer.AutoReset = false;
                powerONTimer.Enabled = true;
                powerONTimer.Start();
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    Hide();
                }));
            }
        }

        /// <summary>
        /// Each stop is guarded because a manager exists only if the configured method created it.
        /// serialPortManager is not stopped here.
        /// </summary>
        private void StopServers()
        {
            if (mibeliaSnakeServer != null) mibeliaSnakeServer.Stop();
            if (mibeliaToSanyo != null) mibeliaToSanyo.Stop();
            if (mibeliaToSeemile != null) mibeliaToSeemile.Stop();
            if (mibeliaToAVR != null) mibeliaToAVR.Stop();
        }

        /// <summary>
        /// Discovery handler that replaces the contents of DynamicAVRPorts with the detected ports.
        /// It then creates the first AVR manager or passes the new list to the existing one.
        /// </summary>
        public void avrListChanged(object sender, EventArgs e)
        {
            // Acts only for AVR methods above 1. With 0 the handler is still attached at startup
            // but ignores every change.
            if (mibeliaConfig.AVRCommunicationMethod > 1)
            {
                // Clearing before refilling makes a port that disappeared drop out of the list.
                mibeliaConfig.DynamicAVRPorts.Clear();
                foreach (string port in serialPortManager.activeAVRPorts)
                    mibeliaConfig.DynamicAVRPorts.Add(port);

                if (mibeliaToAVR == null)
                {
                    mainLogger.Info("Starting the AVR commumication manager using the autodetected port(s): ", mibeliaConfig.DynamicAVRPorts);
                    mibeliaToAVR = new MIBELIAToAVR(mibeliaConfig, avrViewModel.logger);
                    mibeliaToAVR.Connect();
                    if (mibeliaConfig != null)
                        mainLogger.Info("AVR commumication manager is running.\n\n");
                    else
                        mainLogger.Error("AVR commumication manager startup FAILED!\n\n");
                }
                else
                {
                    mainLogger.Info("Updating the AVR commumication manager with recently autodetected port(s): ", mibeliaConfig.DynamicAVRPorts);
                    mibeliaToAVR.UpdateAVRPortList(mibeliaConfig.DynamicAVRPorts);
                    mainLogger.Info("AVR commumication manager update complete.\n\n");
                }
            }
        }

        /// <summary>
        /// Same pattern as SeemileListChanged, applied to Sanyo ports under method 0.
        /// </summary>
        public void SanyoListChanged(object sender, EventArgs e)
        {
            mainLogger.Info("New Sanyo/Panasonic/Canon Portlist detected: ", serialPortManager.activeSanyoPorts);
            // No method check is needed here, because this handler is attached only under method
            // 0.
            mibeliaConfig.DynamicBeamerSerialPorts.Clear();
            foreach (string port in serialPortManager.activeSanyoPorts)
                mibeliaConfig.DynamicBeamerSerialPorts.Add(port);

            // The first detection creates and connects the manager, and later detections update
            // its port list in place.
            if (mibeliaToSanyo == null)
            {
                mainLogger.Info("Starting Sanyo/Panasonic/Canon commumication manager... ");
                mibeliaToSanyo = new MIBELIAToSanyo(mibeliaConfig, commandViewModel.logger);
                mibeliaToSanyo.Connect();
                mainLogger.Info("OK \n\n");
            }
            else
                mibeliaToSanyo.UpdateSanyoPortList(mibeliaConfig.DynamicBeamerSerialPorts);
        }

        /// <summary>
        /// Only logs the detected ports, each followed by a space. An empty list logs an empty
        /// string.
        /// </summary>
        public void VivitekListChanged(object sender, EventArgs e)
        {
            mainLogger.Info("Change in Vivitek List - new list: ");
            string ports = string.Empty;
            foreach (string port in serialPortManager.activeVivitekPorts)
                ports += string.Format("{0} ", port);
            mainLogger.Info(ports);
            mainLogger.Info("\n");
        }

        public void SeemileListChanged(object sender, EventArgs e)
        {
            // Only method 5 reacts, matching the only place this handler is attached.
            if (mibeliaConfig.CommunicationMethod == 5)
            {
                mibeliaConfig.DynamicBeamerSerialPorts.Clear();
                foreach (string port in serialPortManager.activeSeemilePorts)
                    mibeliaConfig.DynamicBeamerSerialPorts.Add(port);

                if (mibeliaToSeemile == null)
                {
                    mainLogger.Info("Starting the projector commumication manager using the autodetected port(s): ", mibeliaConfig.DynamicBeamerSerialPorts);
                    mibeliaToSeemile = new MIBELIAToSeemile(mibeliaConfig, commandViewModel.logger);
                    mibeliaToSeemile.Connect();
                    if (mibeliaConfig != null)
                        mainLogger.Info("Projector commumication manager is running.\n\n");
                    else
                        mainLogger.Error("Projector commumication manager startup FAILED!\n\n)");
                }
                else
                {
                    mainLogger.Info("Updating the projector commumication manager with recently autodetected port(s): ", mibeliaConfig.DynamicBeamerSerialPorts);
                    mibeliaToSeemile.UpdateSeemilePortList(mibeliaConfig.DynamicBeamerSerialPorts);
                    mainViewModel.logger.Info("Projector commumication manager update complete.\n\n");
                }
            }
        }

        /// <summary>
        /// Shows the window if it is minimized or hidden. Turning Topmost on and then off raises
        /// the window above others without leaving it always on top.
        /// </summary>
        public void BringToForeground()
        {
            if (WindowState == WindowState.Minimized || Visibility == Visibility.Hidden)
            {
                Show();
                WindowState = WindowState.Normal;
            }
            Activate();
            Topmost = true;
            Topmost = false;
            Focus();
        }

        /// <summary>
        /// Exit paths call StopServers and then Close, which raises this event, so the managers get
        /// Stop twice on those paths.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            StopServers();
        }

        /// <summary>
        /// Keeps the aspect ratio. A width change recomputes Height from the new width, and any
        /// other change recomputes Width from the new height. For example, a height of 600 gives a
        /// width of about 857.
        /// </summary>
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            // When both sizes change, width wins and height follows.
            if (sizeInfo.WidthChanged)
                Height = sizeInfo.NewSize.Width / aspect;
            else
                Width = sizeInfo.NewSize.Height * aspect;
        }

        /// <summary>
        /// Records the starting state, so the first restore from the tray has a value to use.
        /// </summary>
        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            lastWindowState = WindowState;
        }

        /// <summary>
        /// Minimizing sends the window to the tray by hiding it. Only non-minimized states are
        /// recorded, so a restore returns to Normal or Maximized.
        /// </summary>
        protected override void OnStateChanged(EventArgs e)
        {
            if (WindowState == WindowState.Minimized)
            {
                Hide();
            }
            else
            {
                lastWindowState = WindowState;
            }
        }

        /// <summary>
        /// Toggles the tray icon between visible and collapsed.
        /// </summary>
        private void OnVisibilityClick(object sender, RoutedEventArgs e)
        {
            notifyIcon.Visibility = notifyIcon.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Hides the window, saving its state, or shows it again and restores the saved state.
        /// </summary>
        private void ShowHideMainWindow()
        {
            if (Visibility == Visibility.Hidden)
            {
                Show();
                WindowState = lastWindowState;
            }
            else
            {
                lastWindowState = WindowState;
                Hide();
            }
        }

        /// <summary>
        /// Only a left double-click on the tray icon toggles the window.
        /// </summary>
        private void OnNotifyIconDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                ShowHideMainWindow();
            }
        }

        private void OnShowHideClick(object sender, RoutedEventArgs e)
        {
            ShowHideMainWindow();
        }

        private void OnExitClick(object sender, RoutedEventArgs e)
        {
            StopServers();
            Close();
        }

        /// <summary>
        /// After the user confirms, sends lamp-off through the AVR manager if there is one,
        /// otherwise power-off to the projectors under method 4 or 5. It then starts the Windows
        /// shutdown command with a 10-second delay and closes the window. The sleeps block the UI
        /// thread.
        /// </summary>
        private void OnShutdownWall_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBoxResult.Yes == MessageBox.Show("Shutdown VR-Wall", "Question", MessageBoxButton.YesNo, MessageBoxImage.Question))
            {
                if (mibeliaConfig.AVRCommunicationMethod > 0 && mibeliaToAVR != null)
                {
                    mibeliaToAVR.processCommand("LAMP off");
                    Thread.Sleep(1000);
                    System.Diagnostics.Process.Start("Shutdown", "-s -t 10");
                    Close();
                }
                else
                {
                    switch (mibeliaConfig.CommunicationMethod)
                    {
                        case 4:
                        case 5:
                            // Aggregate joins the commands with spaces, and an empty CmdsPOWEROFF
                            // makes it throw InvalidOperationException.
                            string commands = mibeliaConfig.CmdsPOWEROFF.Aggregate((a, b) => a + " " + b);
                            // Null until a projector port has been autodetected.
                            mibeliaToSeemile?.processCommand(commands);
                            break;
                    }
                    Thread.Sleep(1000);
                    System.Diagnostics.Process.Start("Shutdown", "-s -t 10");
                    Thread.Sleep(1000);
                    Close();
                }
            }
        }

        /// <summary>
        /// The menu buttons act as a radio group. Exit and Shutdown reuse the existing paths, and
        /// every other button swaps the DataContext, so the shared view shows that view model's
        /// log.
        /// </summary>
        private void buttonCallBack_Click(object sender, RoutedEventArgs e)
        {
            ToggleButton clicked = (ToggleButton)sender;
            // Every child is cast to ToggleButton, and buttons are compared by Content, so two
            // buttons with equal Content would not uncheck each other.
            foreach (ToggleButton button in StackPanelMainMenu.Children)
                if (button.Content != clicked.Content)
                    button.IsChecked = false;

            if (clicked == ButtonExit)
            {
                StopServers();
                Close();
            }
            else if (clicked == ButtonShutdown)
            {
                OnShutdownWall_Click(sender, e);
            }
            else
            {
                if (clicked == ButtonMain) DataContext = mainViewModel;
                if (clicked == ButtonCommand) DataContext = commandViewModel;
                if (clicked == ButtonAVR) DataContext = avrViewModel;
                if (clicked == ButtonSnake) DataContext = snakeViewModel;
                if (clicked == ButtonRS232) DataContext = serialManagerViewModel;
                if (clicked == ButtonControl) DataContext = directWallControlViewModel;
            }
        }
    }
}
