/*
 * View model for the serial port manager log page, labelled and greeted when created.
 */
namespace mibelia.ViewModels
{
    public class SerialManagerViewModel : MIBELIAViewModelBase
    {

        public SerialManagerViewModel() : base()
        {
            LabelText = "MIBELIA RS232 Manager Log";
            logger.Info( "belteTro VR-Wall management utility\n\nWelcome.\n\n" );

        }
    }
}
