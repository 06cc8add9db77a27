/*
 * View model for the main log page. Its logger also serves as the window's main log.
 */
using System.ComponentModel;

namespace mibelia.ViewModels
{
    public class MainViewModel : MIBELIAViewModelBase , INotifyPropertyChanged
    {
        public MainViewModel()
        {
            LabelText = "MIBELIA Main Log";
            logger.Info( "belteTro VR-Wall management utility\n\nWelcome.\n\n" );
        }
        ~MainViewModel() { }
    }
}
