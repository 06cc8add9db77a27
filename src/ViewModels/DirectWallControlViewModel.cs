/*
 * Sends projector-wall commands chosen in the UI and logs the answers. Each button passes its
 * caption as the command parameter; ProcessButtonClick matches that caption against the caption
 * properties, picks the matching command list from MIBELIAConfig, joins it into one
 * space-separated string and starts a task running processCommandsThread. processCommandsThread
 * hands the string to mibeliaToSeemile on a separate thread, waits for it, logs each answer and
 * enables the buttons again. The gamma and colour-temperature selections send "gamma=" and "ct="
 * commands the same way, while the delay selection only writes MIBELIAConfig.CommandDelay. Setters
 * serialise on _locker, and ButtonEnabled drives the command's can-execute state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace mibelia.ViewModels
{
    /// <summary>
    /// Caption strings are both display text and lookup keys, so a renamed caption must still
    /// differ from every other one to reach its own command list.
    /// </summary>
    public class DirectWallControlViewModel : MIBELIAViewModelBase
    {
        /// <summary>
        /// Source of every command list; ProcessButtonClick reads its lists without a null check,
        /// so it has to be assigned before a button is clicked.
        /// </summary>
        private MIBELIAConfiguration _mibeliaConfig;
        /// <summary>
        /// Target that runs command strings and collects answers; assigning it through the property
        /// recomputes ButtonEnabled.
        /// </summary>
        private MIBELIAToSeemile _mibeliaToSeemile;
        private readonly DelegateCommand<string> _clickOnButtonCommand;
        private bool _buttonEnabled;        
        /// <summary>
        /// Initial caption values; ProcessButtonClick compares the clicked button's parameter with
        /// the current value of each caption property, so changing a caption through its setter
        /// also changes which parameter selects that command list.
        /// </summary>
        private string _sPowerON = "Power ON";
        private string _sPowerOFF = "Power OFF";
        private string _sPowerSTATE = "Power ?";
        private string _sBootCMDs = "Boot CMDs";
        private string _s3DON = "3D ON";
        private string _s3DOFF = "3D OFF";
        private string _s3DSTATE = "3D ?";
        private string _sBlankON = "VMute ON";
        private string _sBlankOFF = "VMute OFF";
        private string _sBlankSTATE = "VMute ?";
        private string _sEcoON = "Lamp ECO";
        private string _sEcoOFF = "Lamp NORMAL";
        private string _sEcoSTATE = "Lamp ?";
        private string _sStereoReal = "Stereo Real";
        private string _sStereoDynamic = "Stereo Dynamic";
        private string _sMonoReal = "Mono Real";
        private string _sMonoDynamic = "Mono Dynamic";
        private string _sViewModeSTATE = "WallMode ?";
        private string _s3DFS = "3D FrameSeq";
        private string _s3DSBS = "3D SideBySide";
        private string _sVMVivid = "Vivid";
        private string _sVMGame = "Game";
        private string _sVMMovie = "Movie";
        private string _sVMBrightest = "Brightest";
        private string _sVMUser = "User";
        private string _sVMState = "ViewMode ?";
        private string _sUMBriInc = "Bri +";
        private string _sUMBriDec = "Bri -";
        private string _sUMContInc = "Cont +";
        private string _sUMContDec = "Cont -";
        private string _sUMSharpInc = "Sharp +";
        private string _sUMSharpDec = "Sharp -";
        private string _sUMSatInc = "Sat +";
        private string _sUMSatDec = "Sat -";
        /// <summary>
        /// Choices for SelectedGammaValue; picking "2.2" sends the command text "gamma=2.2".
        /// </summary>
        private ObservableCollection<string> _gammaValues = new ObservableCollection<string>
        {
            "1.6",
            "1.8",
            "2.0",
            "2.1",
            "2.2",
            "2.3",
            "2.4",
            "2.5",
            "2.6",
            "2.8"
        };
            
        /// <summary>
        /// Choices for SelectedCTValue; picking "warm" sends "ct=warm".
        /// </summary>
        private ObservableCollection<string> _ctValues = new ObservableCollection<string>
        {
            "cool",
            "normal",
            "warm"
        };

        /// <summary>
        /// Start empty so no gamma or colour-temperature command is sent until the user picks a
        /// value.
        /// </summary>
        private string _selectedGammaValue = String.Empty;
        private string _selectedCTValue = String.Empty;
        /// <summary>
        /// Kept as strings for the list; SelectedCommandDelay parses the chosen one, so "250"
        /// becomes CommandDelay 250.
        /// </summary>
        private ObservableCollection<string> _commandDelayValues = new ObservableCollection<string>
            {
                "0",
                "10",
                "50",
                "100",
                "250",
                "500",
                "1000",
                "2500",
                "5000",
                "10000",
                "25000",
                "60000"               
            };

        private string _selectedCommandDelay = String.Empty;

        public DirectWallControlViewModel()
        {
            logger.Info("belteTro VR-Wall management utility\n\n");
            // Buttons stay disabled until an mibeliaToSeemile with at least one connection is
            // assigned.
            _buttonEnabled = false; // button is dissabled until a seemile connection is made
            // The can-execute delegate reads ButtonEnabled, so the bound buttons grey out whenever
            // ButtonEnabled is false and RaiseCanExecuteChanged has fired.
            _clickOnButtonCommand = new DelegateCommand<string>(s => 
            {
                ProcessButtonClick(s);
            }, s =>
                {
                    return ButtonEnabled;
                }
                );

        }

        #region properties
        /// <summary>
        /// Assigning a configuration raises no PropertyChanged, so bindings to CommandDelay are not
        /// refreshed by swapping it.
        /// </summary>
        public MIBELIAConfiguration MIBELIAConfig
        {
            get => _mibeliaConfig;
            set
            {
                lock (_locker)
                {
                    _mibeliaConfig = value;
                }
            }
        }
        /// <summary>
        /// Every assignment recomputes ButtonEnabled: null or a target with GetConnectionCount of 0
        /// leaves the buttons disabled, any connection count above 0 enables them.
        /// </summary>
        public MIBELIAToSeemile mibeliaToSeemile
        {
            get => _mibeliaToSeemile;
            set
            {
                lock (_locker)
                {
                    _mibeliaToSeemile = value;
                    ButtonEnabled = false;
                    if (_mibeliaToSeemile != null && _mibeliaToSeemile.GetConnectionCount > 0)
                        ButtonEnabled = true;
                }
            }
        }
        /// <summary>
        /// Reads through to the configuration instead of a local field; with no configuration the
        /// getter gives 0 and the setter does nothing, not even a notification.
        /// </summary>
        public int CommandDelay
        { 
            get
            {
                if(MIBELIAConfig != null)
                    return MIBELIAConfig.CommandDelay;
                return 0;
            }
            set
            {
                lock (_locker)
                {
                    if (MIBELIAConfig != null)
                    {
                        MIBELIAConfig.CommandDelay = value;
                        OnPropertyChanged(new PropertyChangedEventArgs("CommandDelay"));
                    }
                }
            }
        }        
        /// <summary>
        /// The caption setters all follow this pattern: store the new text under the lock and
        /// notify, so the button label and the ProcessButtonClick key change together.
        /// </summary>
        public string S3DFS
        {
            get => _s3DFS;
            set
            {
                lock (_locker)
                {
                    _s3DFS = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("S3DFS"));
                }
            }
        }
        public string S3DSBS
        {
            get => _s3DSBS;
            set
            {
                lock (_locker)
                {
                    _s3DSBS = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("S3DSBS"));
                }
            }
        }
        public string SVMVivid
        {
            get => _sVMVivid;
            set
            {
                lock (_locker)
                {
                    _sVMVivid = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("SVMVivid"));
                }
            }
        }
        public string SVMGame
        {
            get => _sVMGame;
            set
            {
                lock (_locker)
                {
                    _sVMGame = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("SVMGame"));
                }
            }
        }
        public string SVMMovie
        {
            get => _sVMMovie;
            set
            {
                lock (_locker)
                {
                    _sVMMovie = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("SVMMovie"));
                }
            }
        }
        public string SVMBrightest
        {
            get => _sVMBrightest;
            set
            {
                lock (_locker)
                {
                    _sVMBrightest = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("SVMBrightest"));
                }
            }
        }
        public string SVMUser
        {
            get => _sVMUser;
            set
            {
                lock (_locker)
                {
                    _sVMUser = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("SVMUser"));
                }
            }
        }
        public string SVMState
        {
            get => _sVMState;
            set
            {
                lock (_locker)
                {
                    _sVMState = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("SVMState"));
                }
            }
        }
        public string SUMBriInc
        {
            get => _sUMBriInc;
            set
            {
                lock (_locker)
                {
                    _sUMBriInc = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("SUMBriInc"));
                }
            }
        }
        public string SUMBriDec
        {
            get => _sUMBriDec;
            set
            {
                lock (_locker)
                {
                    _sUMBriDec = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("SUMBriDec"));
                }
            }
        }
        public string SUMContInc
        {
            get => _sUMContInc;
            set
            {
                lock (_locker)
                {
                    _sUMContInc = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("SUMContInc"));
                }
            }
        }
        public string SUMContDec
        {
            get => _sUMContDec;
            set
            {
                lock (_locker)
                {
                    _sUMContDec = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("SUMContDec"));
                }
            }
        }
        public string SUMSharpInc
        {
            get => _sUMSharpInc;
            set
            {
                lock (_locker)
                {
                    _sUMSharpInc = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("SUMSharpInc"));
                }
            }
        }
        public string SUMSharpDec
        {
            get => _sUMSharpDec;
            set
            {
                lock (_locker)
                {
                    _sUMSharpDec = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("SUMSharpDec"));
                }
            }
        }
        public string SUMSatInc
        {
            get => _sUMSatInc;
            set
            {
                lock (_locker)
                {
                    _sUMSatInc = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("SUMSatInc"));
                }
            }
        }
        public string SUMSatDec
        {
            get => _sUMSatDec;
            set
            {
                lock (_locker)
                {
                    _sUMSatDec = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("SUMSatDec"));
                }
            }
        }
        public string SPowerON
        {
            get => _sPowerON;
            set
            {
                lock (_locker)
                {
                    _sPowerON = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("SPowerON"));
                }
            }
        }
        public string SPowerOFF
        {
            get => _sPowerOFF;
            set
            {
                lock (_locker)
                {
                    _sPowerOFF = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("SPowerOFF"));
                }
            }
        }
        public string SPowerSTATE
        {
            get => _sPowerSTATE;
            set
            {
                lock (_locker)
                {
                    _sPowerSTATE = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("SPowerSTATE"));
                }
            }
        }
        public string SBootCMDs
        {
            get => _sBootCMDs;
            set
            {
                lock (_locker)
                {
                    _sBootCMDs = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("SBootCMDs"));
                }
            }
        }
        public string S3DON
        {
            get => _s3DON;
            set
            {
                lock (_locker)
                {
                    _s3DON = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("S3DON"));
                }
            }
        }
        public string S3DOFF
        {
            get => _s3DOFF;
            set
            {
                lock (_locker)
                {
                    _s3DOFF = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("S3DOFF"));
                }
            }
        }
        public string S3DSTATE
        {
            get => _s3DSTATE;
            set
            {
                lock (_locker)
                {
                    _s3DSTATE = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("S3DSTATE"));
                }
            }
        }
        public string SBlankON
        {
            get => _sBlankON;
            set
            {
                lock (_locker)
                {
                    _sBlankON = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("SBlankON"));
                }
            }
        }
        public string SBlankOFF
        {
            get => _sBlankOFF;
            set
            {
                lock (_locker)
                {
                    _sBlankOFF = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("SBlankOFF"));
                }
            }
        }
        public string SBlankSTATE
        {
            get => _sBlankSTATE;
            set
            {
                lock (_locker)
                {
                    _sBlankSTATE = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("SBlankSTATE"));
                }
            }
        }
        public string SEcoON
        {
            get => _sEcoON;
            set
            {
                lock (_locker)
                {
                    _sEcoON = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("SEcoON"));
                }
            }
        }
        public string SEcoOFF
        {
            get => _sEcoOFF;
            set
            {
                lock (_locker)
                {
                    _sEcoOFF = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("SEcoOFF"));
                }
            }
        }
        public string SEcoSTATE
        {
            get => _sEcoSTATE;
            set
            {
                lock (_locker)
                {
                    _sEcoSTATE = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("SEcoSTATE"));
                }
            }
        }
        public string SMonoReal
        {
            get => _sMonoReal;
            set
            {
                lock (_locker)
                {
                    _sMonoReal = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("SMonoReal"));
                }
            }
        }
        public string SMonoDynamic
        {
            get => _sMonoDynamic;
            set
            {
                lock (_locker)
                {
                    _sMonoDynamic = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("SMonoDynamic"));
                }
            }
        }
        public string SStereoReal
        {
            get => _sStereoReal;
            set
            {
                lock (_locker)
                {
                    _sStereoReal = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("SStereoReal"));
                }
            }
        }
        public string SStereoDynamic
        {
            get => _sStereoDynamic;
            set
            {
                lock (_locker)
                {
                    _sStereoDynamic = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("SStereoDynamic"));
                }
            }
        }
        public string SViewModeSTATE
        {
            get => _sViewModeSTATE;
            set
            {
                lock (_locker)
                {
                    _sViewModeSTATE = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("SViewModeSTATE"));
                }
            }
        }
        /// <summary>
        /// Replacing the whole list notifies the view; SelectedGammaValue does not check that its
        /// value is in this list.
        /// </summary>
        public ObservableCollection<string> GammaValues
        {
            get => _gammaValues;
            set
            {
                lock (_locker)
                {
                    _gammaValues = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("GammaValues"));
                }
            }
        }

        public ObservableCollection<string> CTValues
        {
            get => _ctValues;
            set
            {
                lock (_locker)
                {
                    _ctValues = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("CTValues"));
                }
            }
        }
        /// <summary>
        /// Each assignment of a non-empty value starts a new command task, even if the same value
        /// is set again; null or empty only clears the selection. Unlike a button click, buttons
        /// are not disabled first, yet processCommandsThread enables them when it ends.
        /// </summary>
        public string SelectedGammaValue
        {
            get => _selectedGammaValue;
            set
            {
                lock (_locker)
                {
                    _selectedGammaValue = value;
                    if (!String.IsNullOrEmpty(value))
                    {
                        string _commands = "gamma=" + value;
                        logger.Info($"Processing command(s): {_commands}\n");
                        // The task runs on the thread pool; its final ButtonEnabled assignment
                        // waits for _locker if this setter still holds it.
                        var task = new Task(() => processCommandsThread(_commands));
                        task.Start();
                    }
                    OnPropertyChanged(new PropertyChangedEventArgs("SelectedGammaValue"));
                }
            }
        }

        /// <summary>
        /// Same flow as SelectedGammaValue with the "ct=" prefix.
        /// </summary>
        public string SelectedCTValue
        {
            get => _selectedCTValue;
            set
            {
                lock (_locker)
                {
                    _selectedCTValue = value;
                    if (!String.IsNullOrEmpty(value))
                    {
                        string _commands = "ct=" + value;
                        logger.Info($"Processing command(s): {_commands}\n");
                        var task = new Task(() => processCommandsThread(_commands));
                        task.Start();
                    }
                    OnPropertyChanged(new PropertyChangedEventArgs("SelectedCTValue"));
                }
            }
        }

        public ObservableCollection<string> CommandDelayValues
        {
            get => _commandDelayValues;
            set
            {
                lock (_locker)
                {
                    _commandDelayValues = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("CommandDelayValues"));
                }
            }
        }
        /// <summary>
        /// Text that does not parse as an integer is kept as the selection but leaves CommandDelay
        /// unchanged.
        /// </summary>
        public string SelectedCommandDelay
        {
            get => _selectedCommandDelay;
            set
            {
                lock (_locker)
                {
                    _selectedCommandDelay = value;
                    if (Int32.TryParse(_selectedCommandDelay, out int delay))
                        CommandDelay = delay;
                    OnPropertyChanged(new PropertyChangedEventArgs("SelectedCommandDelay"));
                }
            }
        }

        public DelegateCommand<string> ClickOnButtonCommand => _clickOnButtonCommand;

        /// <summary>
        /// Raises CanExecuteChanged rather than PropertyChanged, because the buttons read their
        /// state through the command's can-execute delegate.
        /// </summary>
        public bool ButtonEnabled
        {
            get => _buttonEnabled;
            set
            {
                // C# lock is re-entrant, so calls from inside ProcessButtonClick's lock on the
                // same thread do not block here.
                lock (_locker)
                {
                    _buttonEnabled = value;
                    // Checked because the field is only set in the constructor after this setter
                    // could first be reached.
                    if (_clickOnButtonCommand != null)
                        _clickOnButtonCommand.RaiseCanExecuteChanged();
                }
            }
        }
        #endregion properties

        #region methods

        /// <summary>
        /// Runs on a task so the UI thread is not held; the inner thread is joined, so getAnswers
        /// is read only after processCommand has returned. When mibeliaToSeemile is null it returns
        /// before enabling the buttons again.
        /// </summary>
        private void processCommandsThread(string commands)
        {
            if (mibeliaToSeemile == null)
                return;
            Thread thread = new System.Threading.Thread(() => mibeliaToSeemile.processCommand(commands));
            thread.Start();
            thread.Join();
            // Get Answer List
            List<Tuple<string, string>> _answers = mibeliaToSeemile.getAnswers();
            // Write it to log
            foreach (var _ans in _answers)
            {
                // Each answer is written as its two tuple items separated by a colon, one log line
                // per answer.
                logger.Info($"\t --> {_ans.Item1}: {_ans.Item2} \n");
            }
            logger.Info($"Finished.\n\n");
            // Runs after the answers are logged, so buttons come back only once this command set
            // has finished.
            ButtonEnabled = true;
        }

        /// <summary>
        /// Joins with single spaces: ["a", "b", "c"] gives "a b c", one element is returned as is,
        /// and an empty list gives an empty string, which ProcessButtonClick treats as nothing to
        /// send.
        /// </summary>
        private string stringArrayToSingleString(List<string> sa)
        {
            if(sa.Count > 1)
                return sa.Aggregate((a, b) => a + " " + b);
            else if (sa.Count == 1)
                return sa[0];
            return string.Empty;
        }

        /// <summary>
        /// Disables buttons first so a second click cannot queue another command set while this one
        /// runs; processCommandsThread re-enables them, or this method when nothing is sent.
        /// </summary>
        private void ProcessButtonClick(string buttonContent)
        {
            ButtonEnabled = false;
            // Held while captions and configuration lists are read, so a caption or configuration
            // assigned through its setter cannot change halfway through the lookup.
            lock (_locker)
            {
                // An unknown caption leaves this empty, so nothing is sent and the buttons are
                // enabled again.
                string _commands = string.Empty;

                // These are separate ifs, not else-ifs: every caption is compared, and if two
                // captions hold the same text the later match overwrites _commands.
                if (buttonContent == SPowerON)
                    _commands = stringArrayToSingleString(MIBELIAConfig.CmdsPOWERON);
                if (buttonContent == SPowerOFF)
                    _commands = stringArrayToSingleString(MIBELIAConfig.CmdsPOWEROFF);
                if (buttonContent == SPowerSTATE)
                    _commands = stringArrayToSingleString(MIBELIAConfig.CmdsGETPOWERSTATE);
                if (buttonContent == SBootCMDs)
                    _commands = stringArrayToSingleString(MIBELIAConfig.PowerONCommands);
                if (buttonContent == S3DON)
                    _commands = stringArrayToSingleString(MIBELIAConfig.Cmds3DON);
                if (buttonContent == S3DOFF)
                    _commands = stringArrayToSingleString(MIBELIAConfig.Cmds3DOFF);
                if (buttonContent == S3DSTATE)
                    _commands = stringArrayToSingleString(MIBELIAConfig.CmdsGETSTEREOMODE);
                if (buttonContent == SBlankON)
                    _commands = stringArrayToSingleString(MIBELIAConfig.CmdsBLANK);
                if (buttonContent == SBlankOFF)
                    _commands = stringArrayToSingleString(MIBELIAConfig.CmdsUNBLANK);
                if (buttonContent == SBlankSTATE)
                    _commands = stringArrayToSingleString(MIBELIAConfig.CmdsGETBLANKSTATE);
                if (buttonContent == SEcoON)
                    _commands = stringArrayToSingleString(MIBELIAConfig.CmdsLAMPMODEECO);
                if (buttonContent == SEcoOFF)
                    _commands = stringArrayToSingleString(MIBELIAConfig.CmdsLAMPMODENORMAL);
                if (buttonContent == SEcoSTATE)
                    _commands = stringArrayToSingleString(MIBELIAConfig.CmdsGETLAMPMODE);
                if (buttonContent == SMonoReal)
                    _commands = stringArrayToSingleString(MIBELIAConfig.CmdsMONOREAL);
                if (buttonContent == SMonoDynamic)
                    _commands = stringArrayToSingleString(MIBELIAConfig.CmdsMONODYNAMIC);
                if (buttonContent == SStereoReal)
                    _commands = stringArrayToSingleString(MIBELIAConfig.CmdsSTEREOREAL);
                if (buttonContent == SStereoDynamic)
                    _commands = stringArrayToSingleString(MIBELIAConfig.CmdsSTEREODYNAMIC);
                // A copy is built so that AddRange does not grow the configuration's own
                // stereo-mode list; stereo queries ["a"] and image queries ["b"] give "a b".
                if (buttonContent == SViewModeSTATE)
                {
                    List<string> queries = new List<string>(MIBELIAConfig.CmdsGETSTEREOMODE);
                    queries.AddRange(MIBELIAConfig.CmdsGETIMAGEMODE);
                    _commands = stringArrayToSingleString(queries);
                }
                if (buttonContent == S3DFS)
                    _commands = stringArrayToSingleString(MIBELIAConfig.Cmds3DFS);
                if (buttonContent == S3DSBS)
                    _commands = stringArrayToSingleString(MIBELIAConfig.Cmds3DSBS);
                if (buttonContent == SVMVivid)
                    _commands = stringArrayToSingleString(MIBELIAConfig.CmdsVMVIVID);
                if (buttonContent == SVMGame)
                    _commands = stringArrayToSingleString(MIBELIAConfig.CmdsVMGAME);
                if (buttonContent == SVMMovie)
                    _commands = stringArrayToSingleString(MIBELIAConfig.CmdsVMMOVIE);
                if (buttonContent == SVMBrightest)
                    _commands = stringArrayToSingleString(MIBELIAConfig.CmdsVMBRIGHTEST);
                if (buttonContent == SVMUser)
                    _commands = stringArrayToSingleString(MIBELIAConfig.CmdsVMUSER);
                if (buttonContent == SVMState)
                    _commands = stringArrayToSingleString(MIBELIAConfig.CmdsVMSTATE);
                if (buttonContent == SUMBriInc)
                    _commands = stringArrayToSingleString(MIBELIAConfig.CmdsUMBRIINC);
                if (buttonContent == SUMBriDec)
                    _commands = stringArrayToSingleString(MIBELIAConfig.CmdsUMBRIDEC);
                if (buttonContent == SUMContInc)
                    _commands = stringArrayToSingleString(MIBELIAConfig.CmdsUMCONTINC);
                if (buttonContent == SUMContDec)
                    _commands = stringArrayToSingleString(MIBELIAConfig.CmdsUMCONTDEC);
                if (buttonContent == SUMSharpInc)
                    _commands = stringArrayToSingleString(MIBELIAConfig.CmdsUMSHARPINC);
                if (buttonContent == SUMSharpDec)
                    _commands = stringArrayToSingleString(MIBELIAConfig.CmdsUMSHARPDEC);
                if (buttonContent == SUMSatInc)
                    _commands = stringArrayToSingleString(MIBELIAConfig.CmdsUMSATINC);
                if (buttonContent == SUMSatDec)
                    _commands = stringArrayToSingleString(MIBELIAConfig.CmdsUMSATDEC);
                // A caption whose list is empty also lands in the else branch, so the buttons are
                // enabled again instead of waiting for a task that never starts.
                if (!String.IsNullOrEmpty(_commands))
                {
                    logger.Info($"Processing command(s): {_commands}\n");
                    var task = new Task(() => processCommandsThread(_commands));
                    task.Start();
                }
                else
                    ButtonEnabled = true;
            }
        }
        #endregion methods
    }
}
