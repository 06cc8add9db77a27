/*
 * Base for every log-page view model. It supplies change notification, the tray and label texts,
 * and one logger per instance that the windows bind to.
 */
using System;
using System.ComponentModel;

namespace mibelia.ViewModels
{    
    public abstract class MIBELIAViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Copying the handler into a local means an unsubscribe between the check and the call
        /// cannot null it.
        /// </summary>
        protected virtual void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, e);
        }

        public LogBase.Logger LoggerProperty
        {
            get
            {
                return logger;
            }
        }

        /// <summary>
        /// Tray icon tooltip text, which raises its own change notification when set.
        /// </summary>
        private string _IconText = "Doubleclick to open";
        public string IconText
        {
            get
            {
                return _IconText;
            }
            set
            {
                lock (_locker)
                {
                    _IconText = value;
                }
                OnPropertyChanged(new PropertyChangedEventArgs("IconText"));
            }
        }

        private string _LabelText;
        public string LabelText
        {
            get
            {
                return _LabelText;
            }
            set
            {
                lock (_locker)
                {
                    _LabelText = value;
                }
                OnPropertyChanged(new PropertyChangedEventArgs("LabelText"));
            }
        }
        public LogBase.Logger logger = new LogBase.Logger();

        protected MIBELIAViewModelBase()
        {
        }

        /// <summary>
        /// Static, so one lock is shared by every view model. It guards only the field writes, and
        /// notifications are raised outside it.
        /// </summary>
        protected static readonly Object _locker = new object();
    }
}
