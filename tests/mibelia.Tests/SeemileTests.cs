/*
 * Runs the Seemile bridge over two fake serial projectors and checks how show controller commands
 * are split, framed and sent to each port, and how answers and silent ports are reported in the
 * reply.
 */
using System.Collections.Generic;
using mibelia.LogBase;
using Xunit;

namespace mibelia.Tests
{
    public class SeemileTests
    {
        private static MIBELIAConfiguration config(params string[] ports)
        {
            return new MIBELIAConfiguration(new Logger())
            {
                CommunicationMethod = 4,
                LocalIP = "127.0.0.1",
                LocalPort = ShowController.FreePort(),
                BeamerSerialPorts = new List<string>(ports),
                CommandDelay = 300
            };
        }

        [Fact]
        public void ShowControllerCommandsReachEveryProjectorAndAllAnswersComeBack()
        {
            using (SerialLink first = new SerialLink("COM31", "!#", Device.Seemile()))
            using (SerialLink second = new SerialLink("COM32", "!#", Device.Seemile()))
            {
                MIBELIAConfiguration mibeliaConfig = config("COM31", "COM32");
                MIBELIAToSeemile seemile = new MIBELIAToSeemile(mibeliaConfig, new Logger());
                seemile.Connect();
                try
                {
                    string reply;
                    using (ShowController controller = new ShowController(mibeliaConfig.LocalPort))
                        reply = controller.Ask("pow=on pow=?!");

                    // Two commands on two ports give the count 4, and the reply ends with the \n\r
                    // terminator.
                    Assert.StartsWith("4COM", reply);
                    Assert.EndsWith("\n\r", reply);
                    // The fake answers both pow=on and pow=? with *pow=ON#, so each port shows it
                    // twice.
                    Assert.Equal(2, ShowController.CountOf(reply, "COM31:*pow=ON#"));
                    Assert.Equal(2, ShowController.CountOf(reply, "COM32:*pow=ON#"));
                    // In the default command set each command goes out bare, followed by a !.
                    Assert.Equal("pow=on!pow=?!", first.Device.Received);
                }
                finally
                {
                    // Stop runs in finally so the serial ports are released even when an assertion
                    // fails.
                    seemile.Stop();
                }
            }
        }

        [Fact]
        public void NewCommandSetFramesCodeByteCommandsAndASilentProjectorGivesERR()
        {
            using (SerialLink projector = new SerialLink("COM33", "!#", Device.Seemile()))
            using (SerialLink silent = new SerialLink("COM34", "!#", command => null))
            {
                MIBELIAConfiguration mibeliaConfig = config("COM33", "COM34");
                // With the new command set, a code byte expands to the configured list, and each
                // entry is framed as CR, *command#, CR.
                mibeliaConfig.NewSeemileCommandSet = 1;
                mibeliaConfig.CmdsPOWERON = new List<string> { "pow=on", "blank=off" };
                MIBELIAToSeemile seemile = new MIBELIAToSeemile(mibeliaConfig, new Logger());
                seemile.Connect();
                try
                {
                    string reply;
                    // Code byte 0 stands for the configured power on commands.
                    using (ShowController controller = new ShowController(mibeliaConfig.LocalPort))
                        reply = controller.Ask("\0");

                    Assert.Equal("\r*pow=on#\r\r*blank=off#\r", projector.Device.Received);
                    Assert.Equal(1, ShowController.CountOf(reply, "COM33:*blank=OFF#"));
                    // The silent port answers neither of the two commands, so each one becomes
                    // ERR.
                    Assert.Equal(2, ShowController.CountOf(reply, "COM34:ERR"));
                }
                finally
                {
                    seemile.Stop();
                }
            }
        }
    }
}
