using System.Collections.Generic;
using System.ComponentModel;

namespace mibelia.LogBase
{
    /// <summary>
    /// One growing log text per view model. Messages are appended as they are given, so each
    /// caller writes its own line ends. Managers log from their own threads, hence the lock.
    /// </summary>
    public class Logger : ILogger
    {
        private readonly object _locker = new object();
        private string _logText = string.Empty;
        private TLogLevel _logLevel = TLogLevel.Debug;

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }

        public string LogText
        {
            get { lock (_locker) { return _logText; } }
            set
            {
                lock (_locker) { _logText = value; }
                OnPropertyChanged("LogText");
            }
        }

        /// <summary>
        /// A message shows when its level is at or below this one: None shows nothing, Debug
        /// shows all.
        /// </summary>
        public TLogLevel LogLevel
        {
            get { return _logLevel; }
            set
            {
                _logLevel = value;
                OnPropertyChanged("LogLevel");
            }
        }

        public string LogLevelAsString
        {
            get { return _logLevel.ToString(); }
        }

        private void Append(TLogLevel level, string text)
        {
            if (level > _logLevel)
                return;
            lock (_locker) { _logText += text; }
            OnPropertyChanged("LogText");
        }

        public void Info(string Message)
        {
            Append(TLogLevel.Info, Message);
        }

        public void Info(string header, List<string> list)
        {
            Append(TLogLevel.Info, header + string.Join(", ", list) + "\n");
        }

        public void Warning(string Message)
        {
            Append(TLogLevel.Warning, Message);
        }

        public void Error(string Message)
        {
            Append(TLogLevel.Error, Message);
        }

        public void Error(string Message, string ExceptionText)
        {
            Append(TLogLevel.Error, Message + ExceptionText + "\n");
        }

        public void Debug(string Message)
        {
            Append(TLogLevel.Debug, Message);
        }
    }
}
