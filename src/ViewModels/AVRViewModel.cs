/*
 * View model for the AVR log page. It sets its label, writes a welcome message into its own logger
 * and exposes a port list that raises change notification.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace mibelia.ViewModels
{
    public class AVRViewModel : MIBELIAViewModelBase {

        List<string> _PortList;
        public AVRViewModel() {
            LabelText = "MIBELIA AVR Log";
            logger.Info("belteTro VR-Wall management utility\n\nWelcome.\n\n");
        }

        /// <summary>
        /// The setter writes under the shared lock, then raises PropertyChanged with an empty name,
        /// which WPF treats as all properties changed.
        /// </summary>
        public List<string> PortList {
            get {
                return _PortList;
            }
            set {
                lock (_locker) {
                    _PortList = value;
                }
                OnPropertyChanged(new PropertyChangedEventArgs(string.Empty));
            }
        }
    }
}
