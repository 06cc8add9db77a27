using System.Collections.Generic;
using mibelia.LogBase;
using Xunit;

namespace mibelia.Tests
{
    public class AVRTests
    {
        [Fact]
        public void LampCommandsReachEveryBoardOfTheConfiguredPortsAndAllAnswersComeBack()
        {
            using (SerialLink first = new SerialLink("COM21", "\r\n", Device.AVR(1)))
            using (SerialLink second = new SerialLink("COM22", "\r\n", Device.AVR(2)))
            {
                MIBELIAConfiguration mibeliaConfig = new MIBELIAConfiguration(new Logger())
                {
                    LocalIP = "127.0.0.1",
                    LocalArduinoPort = ShowController.FreePort(),
                    AVRPorts = new List<string> { "COM21", "COM22" }
                };
                MIBELIAToAVR avr = new MIBELIAToAVR(mibeliaConfig, new Logger());
                avr.Connect();
                try
                {
                    using (ShowController controller = new ShowController(mibeliaConfig.LocalArduinoPort))
                    {
                        string reply = controller.Ask("LAMP on\r\n");
                        Assert.StartsWith("2COM", reply);
                        Assert.EndsWith("\n\r", reply);
                        Assert.Equal(1, ShowController.CountOf(reply, "COM21:on"));
                        Assert.Equal(1, ShowController.CountOf(reply, "COM22:on"));

                        // Code byte 11 stands for "LAMP status", also with a trailing CR.
                        Assert.Equal(1, ShowController.CountOf(controller.Ask("\x0b\r"), "COM22:on"));
                        Assert.EndsWith("LAMP status\r\n", second.Device.Received);

                        // Code byte 10, a lone LF, stands for "LAMP off".
                        reply = controller.Ask("\n");
                        Assert.Equal(1, ShowController.CountOf(reply, "COM21:off"));
                        Assert.Equal(1, ShowController.CountOf(reply, "COM22:off"));
                    }
                }
                finally
                {
                    avr.Stop();
                }
            }
        }
    }
}
