/*
 * Defines an observable logger contract: text and level are exposed as properties with change
 * notification, and messages are added through per-severity methods.
 */
using System.ComponentModel;
using System.Collections.Generic;

namespace mibelia.LogBase
{
    public interface ILogger : INotifyPropertyChanged
    {

        string LogText { get; set; } // выводимый текст
        TLogLevel LogLevel { get; set; } // уровень логгирования

        string LogLevelAsString
        {
            get;
        }

        /// <summary>
        /// Добавление записей в лог различных типов
        /// </summary>
        void Info(string Message);
        void Info(string header, List<string> list);
        void Warning(string Message);
        void Error(string Message);
        void Error(string Message, string ExceptionText);
        void Debug(string Message);
    }


    /// <summary>
    /// Members take default values 0 through 4 in declaration order, with None first.
    /// </summary>
    public enum TLogLevel
    {
        None,
        Info,
        Warning,
        Error,
        Debug
    }

  

}
