/*
 * View model for the command log page, which logs projector commands. It sets its label, writes a
 * welcome message into its own logger and exposes a port list that raises notification.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace mibelia.ViewModels
{
    public class CommandViewModel : MIBELIAViewModelBase
    {

        List<string> _PortList;

        public CommandViewModel() : base()
        {
            LabelText = "MIBELIA Command Log";
            logger.Info( "belteTro VR-Wall management utility\n\nWelcome.\n\n" );
        }

        /// <summary>
        /// The setter assigns under the shared lock and raises an empty-name notification outside
        /// it, so every binding on this view model refreshes.
        /// </summary>
        public List<string> PortList
        {
            get
            {
                return _PortList;
            }
            set
            {   
                lock (_locker)
                {
                    _PortList = value;
                }
                OnPropertyChanged(new PropertyChangedEventArgs(string.Empty));
            }
        }
    }
}
