/*
 * Holds connection settings and device command lists, first filled with built-in values and then,
 * in the file constructor, overwritten from a text file with one keyword and its values per line.
 * Each line read is offered in turn to every keyword through small typed parsers. A parser splits
 * the line on spaces and commas and returns the parsed value when the line starts with its
 * keyword; otherwise it returns the current value unchanged. Defaults are set before the file is
 * read, so keys missing from the file keep them. The logger is assigned before either step because
 * both log, and reading stops at the first exception, keeping whatever was parsed up to then.
 */
using System;
using System.IO;
using System.Windows;
using System.Collections.Generic;
using System.IO.Ports;

namespace mibelia
{
    /// <summary>
    /// Every property starts at the value given in setDefaults. The file constructor then replaces
    /// those whose keyword appears in the file, so the final value comes from the last matching
    /// line, or is the default if no line matched.
    /// </summary>
    public class MIBELIAConfiguration
    {
        /// <summary>
        /// Integer settings parsed with lineBufferToInt32. Some file keywords differ from these
        /// names: LocalAVRPort sets LocalArduinoPort and LocalSnakePort sets SnakeServerPort.
        /// </summary>
        public int DummyMode { get; set; }
        public int CommunicationMethod {get; set;}
        public int NewSeemileCommandSet { get; set; }
        /// <summary>
        /// Read by lineBufferToString, so it holds the first token after the keyword as written,
        /// with no trimming or underscore replacement.
        /// </summary>
        public string LocalIP { get; set; }
        public int LocalPort { get; set; }
        public int LocalArduinoPort { get; set; }
        public int LocalStatePort { get; set; }
        public int SnakeServerPort { get; set; }
        /// <summary>
        /// Filled from the NetworkPIN keyword. Only the first non-empty token is kept, so a value
        /// containing a space or comma is cut off at that character.
        /// </summary>
        public string Pin { get; set; }
        /// <summary>
        /// A file line replaces the whole list. DynamicBeamerSerialPorts is never read from the
        /// file here and stays the empty list from setDefaults.
        /// </summary>
        public List<string> BeamerSerialPorts { get; set; }
        public List<string> DynamicBeamerSerialPorts { get; set; }
        public List<string> BeamerIPs { get; set; }
        public int BeamerTCPPort { get; set; }
        /// <summary>
        /// When this holds 2 after the file is read, the file constructor makes DynamicAVRPorts
        /// refer to the AVRPorts list.
        /// </summary>
        public int AVRCommunicationMethod { get; set; }
        public List<string> DynamicAVRPorts { get; set; }
        public List<string> AVRPorts { get; set; }
        public int AVRPortSpeed { get; set; }
        public int AVRTimeOut { get; set; }
        public int SerialSpeed { get; set; }
        public int SerialTimeout { get; set; }
        public int SerialDataBits { get; set; }
        /// <summary>
        /// Enums from System.IO.Ports. In the file they are given by name and matched without
        /// regard to case.
        /// </summary>
        public Parity SerialParity {get; set; }
        public StopBits SerialStopBits {get; set; }
        public int StreamTimeout { get; set; }
        public int PowerONDelay { get; set; }
        public int CommandDelay { get; set; }
        /// <summary>
        /// Each list holds command strings in order. The defaults give each command list between
        /// one and six entries.
        /// </summary>
        public List<string> InitCommands { get; set; }
        /// <summary>
        /// Set only in setDefaults; no file keyword reads it.
        /// </summary>
        public List<string> CmdsUSELESS { get; set; }
        public List<string> CmdsPOWERON { get; set; }
        public List<string> CmdsPOWEROFF { get; set; }
        public List<string> CmdsGETPOWERSTATE { get; set; }
        public List<string> CmdsHDMI { get; set; }
        public List<string> CmdsBLANK { get; set; }
        public List<string> CmdsUNBLANK { get; set; }
        public List<string> CmdsGETBLANKSTATE { get; set; }
        /// <summary>
        /// Set only in setDefaults; no file keyword reads it.
        /// </summary>
        public List<string> CmdsIMAGEREAL { get; set; }
        public List<string> CmdsSTATUSREAD { get; set; }
        public List<string> CmdsLAMPMODENORMAL { get; set; }
        public List<string> CmdsLAMPMODEECO { get; set; }
        public List<string> CmdsGETLAMPMODE { get; set; }
        public List<string> Cmds3DON { get; set; }
        public List<string> Cmds3DNVIDIA { get; set; }
        public List<string> Cmds3DOFF { get; set; }
        public List<string> CmdsGETSTEREOMODE { get; set; }
        public List<string> PowerONCommands { get; set; }
        public List<string> CmdsMONOREAL { get; set; }
        public List<string> CmdsMONODYNAMIC { get; set; }
        public List<string> CmdsSTEREOREAL { get; set; }
        public List<string> CmdsSTEREODYNAMIC { get; set; }
        public List<string> CmdsGETIMAGEMODE { get; set; }
        /// <summary>
        /// These strings are set only in setDefaults. The RET_STRING values match the parts after
        /// '=' in default commands: "user1" from appmod=user1, "std" from appmod=std, "OUT" from
        /// 3d=OUT and "off" from 3d=off.
        /// </summary>
        public string ErrorCode { get; set; }
        public string RET_STRING_REAL { get; set; }
        public string RET_STRING_DYNAMIC { get; set; }
        public string RET_STRING_3DNVIDIA { get; set; }
        public string RET_STRING_3DOFF { get; set; }
        public List<string> Cmds3DFS { get; set; }
        public List<string> Cmds3DSBS { get; set; }
        public List<string> CmdsVMVIVID { get; set; }
        public List<string> CmdsVMGAME { get; set; }
        public List<string> CmdsVMMOVIE { get; set; }
        public List<string> CmdsVMBRIGHTEST { get; set; }
        public List<string> CmdsVMUSER { get; set; }
        public List<string> CmdsVMSTATE { get; set; }
        public List<string> CmdsUMBRIINC { get; set; }
        public List<string> CmdsUMBRIDEC { get; set; }
        public List<string> CmdsUMCONTINC { get; set; }
        public List<string> CmdsUMCONTDEC { get; set; }
        public List<string> CmdsUMSHARPINC { get; set; }
        public List<string> CmdsUMSHARPDEC { get; set; }
        public List<string> CmdsUMSATINC { get; set; }
        public List<string> CmdsUMSATDEC { get; set; }
        /// <summary>
        /// Fixed value lists from setDefaults; no file keyword reads them.
        /// </summary>
        public List<string> GammaValues { get; set; }
        public List<string> ColorTempValues { get; set; }

        /// <summary>
        /// Both constructors assign this before calling setDefaults, because setDefaults and every
        /// parser log through it.
        /// </summary>
        LogBase.Logger logger;

        /// <summary>
        /// Set the default configuration values
        /// </summary>
        private void setDefaults() {
            // Assigns every public property, so after either constructor no string or list is
            // null: the parsers only ever return the old value or a freshly built non-null one.
            DummyMode = 0;
            CommunicationMethod = 0;
            NewSeemileCommandSet = 0;

            LocalIP = "0.0.0.0";
            LocalPort = 30000;
            LocalArduinoPort = 0;
            LocalStatePort = 30002;
            SnakeServerPort = 0;

            // Connection lists start empty, so they have no entries unless the file names them.
            BeamerSerialPorts = new List<string> ();
            BeamerIPs = new List<string>();
            AVRCommunicationMethod = 1;
            AVRPortSpeed = 9600;
            AVRTimeOut = 6000;
            AVRPorts = new List<string>();
            DynamicAVRPorts = new List<string>();
            DynamicBeamerSerialPorts = new List<string>();
            PowerONCommands = new List<string> ();

            SerialSpeed = 19200;
            SerialDataBits = 8;
            SerialStopBits = StopBits.One;
            SerialParity = Parity.None;
            SerialTimeout = 6000;
            StreamTimeout = 6000;
            PowerONDelay = 30000;
            CommandDelay = 3000;

            // Logged before the command defaults are assigned.
            logger.Info ("Setting the defaults for Seemile projectors.\n\n");
            Pin = "";
            BeamerTCPPort = 0;
            CmdsUSELESS = new List<string> {"pow=?"};
            CmdsPOWERON = new List<string> {"pow=on"};
            CmdsPOWEROFF = new List<string> {"pow=off"};
            CmdsGETPOWERSTATE = new List<string> {"pow=?"};
            CmdsSTATUSREAD = new List<string> {"errorcode=?"};
            CmdsHDMI = new List<string> {"sour=hdmi"};
            CmdsBLANK = new List<string> {"blank=on"};
            CmdsUNBLANK = new List<string> {"blank=off"};
            CmdsGETBLANKSTATE = new List<string> {"blank=?"};

            CmdsLAMPMODENORMAL = new List<string> {"lampm=nor"};
            CmdsLAMPMODEECO = new List<string> {"lampm=eco"};
            CmdsGETLAMPMODE = new List<string> {"lampm=?"};

            // Two commands: the first equals the Cmds3DNVIDIA entry and the second the Cmds3DFS
            // entry.
            Cmds3DON = new List<string> {"3d=OUT","3d=fs"};
            Cmds3DNVIDIA = new List<string> {"3d=OUT"};
            Cmds3DOFF = new List<string> {"3d=off"};
            CmdsGETSTEREOMODE = new List<string> {"3d=?"};

            CmdsIMAGEREAL = new List<string> {"appmod = user1"};

            // The mode lists blank the image, switch 3D off, set appmod, switch 3D on for the
            // stereo lists, then unblank. They repeat entries of single-purpose lists such as
            // CmdsVMUSER, but they are separate list objects, so overriding one from the file
            // leaves the other unchanged.
            CmdsMONOREAL = new List<string> {"blank=on","3d=off","appmod=user1","3d=off", "blank=off"};
            CmdsMONODYNAMIC = new List<string> {"blank=on","3d=off","appmod=std","3d=off", "blank=off"};
            CmdsSTEREOREAL = new List<string> {"blank=on","3d=off","appmod=user1","3d=OUT","3d=fs", "blank=off"};
            CmdsSTEREODYNAMIC = new List<string> {"blank=on","3d=off","appmod=std","3d=OUT","3d=fs", "blank=off"};
            CmdsGETIMAGEMODE = new List<string> {"appmod=?"};

            Cmds3DFS = new List<string> {"3d=fs"};
            Cmds3DSBS = new List<string> {"3d=sbs"};
            CmdsVMVIVID = new List<string> {"appmod=std"};
            CmdsVMGAME = new List<string> {"appmod=game"};
            CmdsVMMOVIE = new List<string> {"appmod=cine"};
            CmdsVMBRIGHTEST = new List<string> {"appmod=bright"};
            CmdsVMUSER = new List<string> {"appmod=user1"};
            CmdsVMSTATE = new List<string> {"appmod=?"};

            // Each adjust list pairs a '+' or '-' command with the '=?' command for the same key,
            // in that order.
            CmdsUMBRIINC = new List<string> {"bri=+","bri=?"};
            CmdsUMBRIDEC = new List<string> {"bri=-","bri=?"};
            CmdsUMCONTINC = new List<string> {"con=+","con=?"};
            CmdsUMCONTDEC = new List<string> {"con=-","con=?"};
            CmdsUMSHARPINC = new List<string> {"sharp=+","sharp=?"};
            CmdsUMSHARPDEC = new List<string> {"sharp=-","sharp=?"};
            CmdsUMSATINC = new List<string> {"white=+","white=?"};
            CmdsUMSATDEC = new List<string> {"white=-","white=?"};

            ErrorCode = "Error";
            RET_STRING_REAL = "user1";
            RET_STRING_DYNAMIC = "std";
            RET_STRING_3DNVIDIA = "OUT";
            RET_STRING_3DOFF = "off";

            InitCommands = new List<string> {""};

            // Ten gamma strings and three colour temperature names, kept as text rather than
            // numbers.
            GammaValues = new List<string> {"1.6","1.8","2.0","2.1","2.2","2.3","2.4","2.5","2.6","2.8"};
            ColorTempValues = new List<string> {"warm","normal","cool"};
        }

        /// <summary>
        /// Separate a read line from the configuration file.
        /// The separator characters are ' ' and ','.
        /// </summary>
        /// <param name="buffer">A line from the configuration file.</param>
        /// <returns>
        /// A string array of the components separated by white spaces and commas.
        /// If buffer is null, null is returned.
        /// </returns>
        private string[] splitBuffer(string buffer) {
            // Only ' ' and ',' separate; a tab does not. Adjacent separators give empty strings,
            // so "AVRPorts COM3, COM4" yields "AVRPorts", "COM3", "", "COM4".
            if (buffer == null)
                return null;
            return buffer.Split(new char[]{' ',','});
        }

        /// <summary>
        /// Calculate the number of components in the array. The first component is the keyword itself.
        /// </summary>
        /// <param name="cmdStrings">String array with the command components.</param>
        /// <returns>0 if cmdStrings is null, else the length of the array.</returns>
        private int numComponents(string[] cmdStrings) {
            // Returning 0 for null lets the parser loops run zero times instead of dereferencing a
            // null array.
            if (cmdStrings == null)
                return 0;
            return cmdStrings.Length;
        }

        /// <summary>
        /// The first non-empty component after the keyword, so repeated separators before a value
        /// are skipped; null if the line has no value.
        /// </summary>
        private string firstValue(string[] components) {
            // Starts at index 1 to skip the keyword. For "SerialSpeed  19200" the components are
            // "SerialSpeed", "", "19200", so the result is "19200". "SerialSpeed=19200" has one
            // component, so the result is null.
            for (int i = 1; i < numComponents(components); i++) {
                if (components[i].Length > 0)
                    return components[i];
            }
            return null;
        }

        /// <summary>
        /// Read a string component from a line buffer.
        /// </summary>
        /// <param name="buffer">Line from the configuration file.</param>
        /// <param name="keyWord">The configuration parameter name.</param>
        /// <param name="debugText">String for debugging</param>
        /// <param name="oldValue">Current configuration value.</param>
        /// <returns>The read value or the old value, if decoding is not possible.</returns>
        private string lineBufferToString(string buffer, string keyWord, string debugText, string oldValue) {
            // Matching is by prefix and is case-sensitive, so the first token is not compared
            // exactly. A line with leading spaces, or one starting with any other word, leaves the
            // value unchanged.
            if ((buffer == null) || (!buffer.StartsWith(keyWord)))
                return oldValue;
            string[] components = splitBuffer(buffer);
            // Only the first value token is used; any later tokens on the line are ignored.
            string newValue = firstValue(components);
            if (newValue == null)
                return oldValue;
            logger.Info(String.Format("  + {0}: {1}\n", debugText, newValue));
            return newValue;
        }

        /// <summary>
        /// Read a string list from a line in the configuration file.
        /// </summary>
        /// <param name="buffer">The line buffer.</param>
        /// <param name="keyWord"> The configuration parameter name.</param>
        /// <param name="debugText">String for debugging</param>
        /// <param name="oldValue">Current configuration value.</param>
        /// <returns>The read value or the old value, if decoding is not possible.</returns>
        private List<string> lineBufferToStringList(string buffer, string keyWord, string debugText, List<string> oldValue) {
            // Unlike the single-value parsers, a matching line with no values still returns a new,
            // empty list rather than the old value.
            if ((buffer == null) || (!buffer.StartsWith(keyWord)))
                return oldValue;
            string[] components = splitBuffer(buffer);
            int numItems = 0;
            // The first pass counts the non-empty tokens so that the logging in the second pass
            // can end the last item with a newline instead of a comma.
            for (int i = 1; i < numComponents(components); i++) {
                if (components[i].Length > 0)
                    numItems++;
            }
            logger.Info(String.Format("  + Number of {0}: {1}\n", debugText, numItems));
            logger.Info(String.Format("  + {0}: ", debugText));
            // The new list replaces the old one entirely; nothing is merged or de-duplicated.
            var newValue = new List<string>();
            int m = 0;
            for (int i = 1; i < numComponents(components); i++) {
                if (components[i].Length > 0){
                    // Trim drops surrounding whitespace such as a tab or carriage return.
                    // Underscores then become spaces, because a space would have split the
                    // command: "appmod_=_user1" becomes "appmod = user1".
                    String item = components[i].Trim();
                    item = item.Replace('_', ' ');
                    newValue.Add(item);
                    logger.Info(String.Format("{0}", item));
                    // m counts the items added so far; only the item at index numItems - 1 is
                    // followed by a newline.
                    if (m < numItems - 1)
                        logger.Info(", ");
                    else
                        logger.Info("\n");
                    m++;
                }
            }
            return(newValue);
        }

        /// <summary>
        /// Same rules as lineBufferToStringList, but it returns a fixed-size array. The array is
        /// sized by the first counting pass, and a keyword with no values gives a zero-length
        /// array.
        /// </summary>
        private string[] lineBufferToStringArray(string buffer, string keyWord, string debugText, string[] oldValue) {
            if ((buffer == null) || (!buffer.StartsWith(keyWord)))
                return oldValue;
            string[] components = splitBuffer(buffer);
            int numItems = 0;
            for (int i = 1; i < numComponents(components); i++) {
                if (components[i].Length > 0)
                    numItems++;
            }
            logger.Info(String.Format("  + Number of {0}: {1}\n", debugText, numItems));
            logger.Info(String.Format("  + {0}: ", debugText));
            // Both passes test the same non-empty condition, so j ends exactly at numItems and
            // never indexes past the array.
            string[] newValues = new string[numItems];
            int j = 0;
            for (int i = 1; i < numComponents(components); i++) {
                if (components[i].Length > 0) {
                    newValues[j] = components[i].Trim();
                    newValues[j] = newValues[j].Replace('_', ' ');
                    logger.Info(String.Format("{0}", newValues[j]));
                    if (j < numItems - 1)
                        logger.Info(", ");
                    else
                        logger.Info("\n");
                    // j is both the write index and the counter that decides between comma and
                    // newline.
                    j++;
                }
            }
            return (newValues);
        }

        /// <summary>
        /// Read a 32 bit integer component from a line buffer in the configuration file.
        /// </summary>
        /// <param name="buffer">Line from the configuration file.</param>
        /// <param name="keyWord">The configuration parameter name.</param>
        /// <param name="debugText">String for debugging</param>
        /// <param name="oldValue">Current configuration value.</param>
        /// <returns>The read value or the old value, if decoding is not possible.</returns>
        private int lineBufferToInt32(string buffer, string keyWord, string debugText, int oldValue) {
            // Only the first value token is parsed; a keyword without a value keeps oldValue.
            if ((buffer == null) || (!buffer.StartsWith(keyWord)))
                return oldValue;
            string[] components = splitBuffer(buffer);
            string value = firstValue(components);
            if (value == null)
                return oldValue;
            // Int32.Parse throws on text such as "30000x" or on a value outside the 32-bit range.
            // The exception passes to the file constructor's catch, which ends reading. No range
            // is checked, so 0 or negative numbers are accepted.
            int newValue = Int32.Parse(value);
            logger.Info(String.Format("  + {0}: {1}\n", debugText, newValue));
            return newValue;
        }

        /// <summary>
        /// Read a Parity enum from a space or comma separated line from the config file.
        /// </summary>
        /// <param name="buffer">Line from the configuration file.</param>
        /// <param name="keyWord">The configuration parameter name.</param>
        /// <param name="debugText">String for debugging</param>
        /// <param name="oldValue">Current configuration value.</param>
        /// <returns>The read value or the old value, if decoding is not possible.</returns>
        private Parity lineBufferToParityEnum(string buffer, string keyWord, string debugText, Parity oldValue) {
            // The first value token is logged as written, before it is matched.
            if ((buffer == null) || (!buffer.StartsWith(keyWord)))
                return oldValue;
            string value = firstValue(splitBuffer(buffer));
            if (value == null)
                return oldValue;
            logger.Info(String.Format("  + {0}: {1}\n", debugText, value));
            // Starting from oldValue means an unrecognised name, such as a misspelling, keeps the
            // current setting even though it was logged.
            Parity newValue = oldValue;
            // Each comparison lowercases the value, so "Even", "EVEN" and "even" all give
            // Parity.Even.
            if (value.ToLower() == "none")
                newValue = Parity.None;
            if (value.ToLower() == "even")
                newValue = Parity.Even;
            if (value.ToLower() == "mark")
                newValue = Parity.Mark;
            if (value.ToLower() == "odd")
                newValue = Parity.Odd;
            if (value.ToLower() == "space")
                newValue = Parity.Space;
            return newValue;
        }

        /// <summary>
        /// Read a StopBits enum from a space or comma separated line from the config file.
        /// </summary>
        /// <param name="buffer">Line from the configuration file.</param>
        /// <param name="keyWord">The configuration parameter name.</param>
        /// <param name="debugText">String for debugging</param>
        /// <param name="oldValue">Current configuration value.</param>
        /// <returns>The read value or the old value, if decoding is not possible.</returns>
        private StopBits lineBufferToStopBitsEnum(string buffer, string keyWord, string debugText, StopBits oldValue) {
            if ((buffer == null) || (!buffer.StartsWith(keyWord)))
                return oldValue;
            string value = firstValue(splitBuffer(buffer));
            if (value == null)
                return oldValue;
            logger.Info(String.Format("  + {0}: {1}\n", debugText, value));
            // Unrecognised names keep oldValue. Only the words shown are understood, so "1.5" is
            // not accepted; the half value is written "OnePointFive".
            StopBits newValue = oldValue;
            if (value.ToLower() == "one")
                newValue = StopBits.One;
            if (value.ToLower() == "none")
                newValue = StopBits.None;
            if (value.ToLower() == "onepointfive")
                newValue = StopBits.OnePointFive;
            if (value.ToLower() == "two")
                newValue = StopBits.Two;
            return newValue;
        }

        /// <summary>
        /// This constructor only sets some default values.
        /// </summary>
        /// <param name="extlogger">Reference to the logger class.</param>
        public MIBELIAConfiguration (LogBase.Logger extlogger) {
            // The logger must be assigned before setDefaults, which logs.
            this.logger = extlogger;
            setDefaults();
        }

        /// <summary>
        /// This constructor sets some default values and overwrites them with the values from the config file.
        /// </summary>
        /// <param name="filename">Filename of the config file.</param>
        /// <param name="extlogger">Reference to the logger class.</param>
        public MIBELIAConfiguration (string filename, LogBase.Logger extlogger) {
            // Same order as the other constructor: logger first, then defaults, then the file
            // overrides them line by line.
            this.logger = extlogger;
            setDefaults();
            // A missing file is only logged. All values stay at their defaults, and the
            // DynamicAVRPorts step below is skipped because it lives in the else branch.
            if (!File.Exists (filename)) {
                logger.Error(String.Format("Error loading configuration from file {0}. The file was not found. \n", filename));
            }
            else {
                logger.Info(String.Format("Loading the additional configuration from file {0}...\n", filename));
                try{
                    // The using block disposes the reader even when a parser throws part way
                    // through the file.
                    using (System.IO.StreamReader file = new System.IO.StreamReader(filename)) {
                        string buffer;
                        // Every line goes through all the calls below. No shown keyword is a
                        // prefix of another, so a line starting with one keyword changes only that
                        // property. When a keyword appears on several lines, the last one wins.
                        while ((buffer = file.ReadLine()) != null) {
                            // File keywords mostly match property names. The exceptions are
                            // LocalAVRPort, LocalSnakePort, NetworkPIN, AVRSpeed,
                            // NetworkStreamTimeout and InitializationCommands.
                            DummyMode = lineBufferToInt32(buffer, "DummyMode", "DummyMode", DummyMode);
                            CommunicationMethod = lineBufferToInt32(buffer, "CommunicationMethod", "Communication Method", CommunicationMethod);
                            NewSeemileCommandSet = lineBufferToInt32(buffer, "NewSeemileCommandSet", "NewSeemileCommandSet", NewSeemileCommandSet);
                            LocalIP = lineBufferToString(buffer, "LocalIP", "Local IP Address", LocalIP);
                            LocalPort = lineBufferToInt32(buffer, "LocalPort", "Local TCP Port", LocalPort);
                            LocalArduinoPort = lineBufferToInt32(buffer, "LocalAVRPort", "Local TCP Port (AVR)", LocalArduinoPort);
                            LocalStatePort = lineBufferToInt32(buffer, "LocalStatePort", "Local TCP Port (State)", LocalStatePort);
                            SnakeServerPort = lineBufferToInt32(buffer, "LocalSnakePort", "Local TCP Port (Snake)", SnakeServerPort);
                            Pin = lineBufferToString(buffer, "NetworkPIN", "Beamer PIN", Pin);
                            BeamerSerialPorts = lineBufferToStringList(buffer, "BeamerSerialPorts", "Beamer Interfaces (RS232)", BeamerSerialPorts);
                            BeamerIPs = lineBufferToStringList(buffer, "BeamerIPs", "Beamer Interfaces (IP)", BeamerIPs);
                            BeamerTCPPort = lineBufferToInt32(buffer, "BeamerTCPPort", "Beamer TCP Port", BeamerTCPPort);
                            AVRCommunicationMethod = lineBufferToInt32(buffer, "AVRCommunicationMethod", "AVR Communication Method", AVRCommunicationMethod);
                            AVRPorts = lineBufferToStringList(buffer, "AVRPorts", "Beamer Interfaces (AVR)", AVRPorts);
                            AVRPortSpeed = lineBufferToInt32(buffer, "AVRSpeed", "Boudrate (AVR)", AVRPortSpeed);
                            AVRTimeOut = lineBufferToInt32(buffer, "AVRTimeOut", "Timeout (AVR)", AVRTimeOut);
                            SerialSpeed = lineBufferToInt32(buffer, "SerialSpeed", "Boudrate (Serial)", SerialSpeed);
                            SerialTimeout = lineBufferToInt32(buffer, "SerialTimeout", "Timeout (Serial)", SerialTimeout);
                            SerialDataBits = lineBufferToInt32(buffer, "SerialDataBits", "Data Bits (Serial)", SerialDataBits);
                            // Parity and stop bits are parsed by name, not by number.
                            SerialParity = lineBufferToParityEnum(buffer, "SerialParity", "Parity (Serial)", SerialParity);
                            SerialStopBits = lineBufferToStopBitsEnum(buffer, "SerialStopBits", "StopBits (Serial)", SerialStopBits);
                            StreamTimeout = lineBufferToInt32(buffer, "NetworkStreamTimeout", "Network Stream Timeout", StreamTimeout);
                            PowerONDelay = lineBufferToInt32(buffer, "PowerONDelay", "Boot Delay", PowerONDelay);
                            CommandDelay = lineBufferToInt32(buffer, "CommandDelay", "Command Delay", CommandDelay);
                            PowerONCommands = lineBufferToStringList(buffer, "PowerONCommands", "Boot Commands (Power ON)", PowerONCommands);
                            InitCommands = lineBufferToStringList(buffer, "InitializationCommands", "Initialization Commands (Beamer INIT)", InitCommands);
                            // Command keywords use the "CMDs" prefix with mixed case, and some
                            // differ more: CMDsGet3DState fills CmdsGETSTEREOMODE and CMDsVMVivid
                            // fills CmdsVMVIVID.
                            CmdsPOWERON = lineBufferToStringList(buffer, "CMDsPowerON", "Commands (Power ON)", CmdsPOWERON);
                            CmdsPOWEROFF = lineBufferToStringList(buffer, "CMDsPowerOFF", "Commands (Power OFF)", CmdsPOWEROFF);
                            CmdsGETPOWERSTATE = lineBufferToStringList(buffer, "CMDsGetPowerState", "Commands (Power ?)", CmdsGETPOWERSTATE);
                            CmdsHDMI = lineBufferToStringList(buffer, "CMDsHDMI", "Commands (HDMI)", CmdsHDMI);
                            CmdsBLANK = lineBufferToStringList(buffer, "CMDsBlank", "Commands (Blank)", CmdsBLANK);
                            CmdsUNBLANK = lineBufferToStringList(buffer, "CMDsUnBlank", "Commands (UnBlank)", CmdsUNBLANK);
                            CmdsGETBLANKSTATE = lineBufferToStringList(buffer, "CMDsGetBlankState", "Commands (GetBlankState)", CmdsGETBLANKSTATE);
                            CmdsSTATUSREAD = lineBufferToStringList(buffer, "CMDsStatusRead", "Commands (Status Read)", CmdsSTATUSREAD);
                            CmdsLAMPMODENORMAL = lineBufferToStringList(buffer, "CMDsLampModeNormal", "Commands (LampMode Normal)", CmdsLAMPMODENORMAL);
                            CmdsLAMPMODEECO = lineBufferToStringList(buffer, "CMDsLampModeEco", "Commands (LampMode ECO)", CmdsLAMPMODEECO);
                            CmdsGETLAMPMODE = lineBufferToStringList(buffer, "CMDsGetLampMode", "Commands (LampMode ?)", CmdsGETLAMPMODE);
                            Cmds3DON = lineBufferToStringList(buffer, "CMDs3DON", "Commands (3D DLP)", Cmds3DON);
                            Cmds3DNVIDIA = lineBufferToStringList(buffer, "CMDs3DNvidia", "Commands (3D NVidia)", Cmds3DNVIDIA);
                            Cmds3DOFF = lineBufferToStringList(buffer, "CMDs3DOFF", "Commands (3D OFF)", Cmds3DOFF);
                            CmdsGETSTEREOMODE = lineBufferToStringList(buffer, "CMDsGet3DState", "Commands (3D ?)", CmdsGETSTEREOMODE);
                            CmdsMONOREAL = lineBufferToStringList(buffer, "CMDsMonoReal", "Commands (Image Mono Real)", CmdsMONOREAL);
                            CmdsMONODYNAMIC = lineBufferToStringList(buffer, "CMDsMonoDynamic", "Commands (Image Mono Dynamic)", CmdsMONODYNAMIC);
                            CmdsSTEREOREAL = lineBufferToStringList(buffer, "CMDsStereoReal", "Commands (Image Stereo Real)", CmdsSTEREOREAL);
                            CmdsSTEREODYNAMIC = lineBufferToStringList(buffer, "CMDsStereoDynamic", "Commands (Image Stereo Dynamic)", CmdsSTEREODYNAMIC);
                            CmdsGETIMAGEMODE = lineBufferToStringList(buffer, "CMDsGetImageMode", "Commands (Get Image Mode)", CmdsGETIMAGEMODE);
                            Cmds3DFS = lineBufferToStringList(buffer, "CMDs3DFS", "Commands (3D FS)", Cmds3DFS);
                            Cmds3DSBS = lineBufferToStringList(buffer, "CMDs3DSBS", "Commands (3D SBS)", Cmds3DSBS);
                            CmdsVMVIVID = lineBufferToStringList(buffer, "CMDsVMVivid", "Commands (VM Vivid)", CmdsVMVIVID);
                            CmdsVMGAME = lineBufferToStringList(buffer, "CMDsVMGame", "Commands (VM Game)", CmdsVMGAME);
                            CmdsVMMOVIE = lineBufferToStringList(buffer, "CMDsVMMovie", "Commands (VM Movie)", CmdsVMMOVIE);
                            CmdsVMBRIGHTEST = lineBufferToStringList(buffer, "CMDsVMBrightest", "Commands (VM Brightest)", CmdsVMBRIGHTEST);
                            CmdsVMUSER = lineBufferToStringList(buffer, "CMDsVMUser", "Commands (VM User)", CmdsVMUSER);
                            CmdsVMSTATE = lineBufferToStringList(buffer, "CMDsVMState", "Commands (VM Get Mode)", CmdsVMSTATE);
                            CmdsUMBRIINC = lineBufferToStringList(buffer, "CMDsUMBriInc", "Commands (UM Bri +)", CmdsUMBRIINC);
                            CmdsUMBRIDEC = lineBufferToStringList(buffer, "CMDsUMBriDec", "Commands (UM Bri -)", CmdsUMBRIDEC);
                            CmdsUMCONTINC = lineBufferToStringList(buffer, "CMDsUMContInc", "Commands (UM Cont +)", CmdsUMCONTINC);
                            CmdsUMCONTDEC = lineBufferToStringList(buffer, "CMDsUMContDec", "Commands (UM Cont -)", CmdsUMCONTDEC);
                            CmdsUMSHARPINC = lineBufferToStringList(buffer, "CMDsUMSharpInc", "Commands (UM Sharp +)", CmdsUMSHARPINC);
                            CmdsUMSHARPDEC = lineBufferToStringList(buffer, "CMDsUMSharpDec", "Commands (UM Sharp -)", CmdsUMSHARPDEC);
                            CmdsUMSATINC = lineBufferToStringList(buffer, "CMDsUMSatInc", "Commands (UM Sat +)", CmdsUMSATINC);
                            CmdsUMSATDEC = lineBufferToStringList(buffer, "CMDsUMSatDec", "Commands (UM Sat -)", CmdsUMSATDEC);  
                        }
                    }
                }
                catch (Exception e) {
                    // Any exception, most likely from Int32.Parse, stops reading at that line.
                    // Properties set by earlier lines keep their new values, and all later lines
                    // are ignored.
                    logger.Error(String.Format("Error while reading the configuration file {0}: {1}\n\n", filename, e.Message));
                }
                finally {
                    // The finally block runs after success and after a caught error, so this
                    // message is logged in both cases.
                    logger.Info("Finished loading the configuration.\n\n");
                }

                // Runs even after a caught read error. The assignment makes DynamicAVRPorts the
                // same List instance as AVRPorts, so a change made through one is seen through the
                // other. With any other value, DynamicAVRPorts stays the empty list from
                // setDefaults.
                if (AVRCommunicationMethod == 2)
                    DynamicAVRPorts = AVRPorts;
            }
        }
    }
}
