/*
 * Runs MIBELIAToAVR end to end, with serial links to simulated lamp boards and a show controller
 * on the manager's TCP server. The first test checks that each command reaches every configured
 * board and that the reply gathers all of their answers. It also covers one-byte command codes,
 * commands that arrive in parts, and the closing of the server by Stop. The second test takes the
 * managers' server port in advance and checks that disabled modules still accept commands and can
 * be stopped twice.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using mibelia.LogBase;
using Xunit;

namespace mibelia.Tests
{
    public class AVRTests
    {
        [Fact]
        public void LampCommandsReachEveryBoardOfTheConfiguredPortsAndAllAnswersComeBack()
        {
            // COM21 and COM22 appear as links in the working folder, and each simulated board
            // keeps its own lamp state.
            using (SerialLink first = new SerialLink("COM21", "\r\n", Device.AVR(1)))
            using (SerialLink second = new SerialLink("COM22", "\r\n", Device.AVR(2)))
            {
                // AVRCommunicationMethod keeps its default of 1, which goes with the configured
                // AVRPorts list; FreePort gives a port that was free just before this.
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
                    // The manager's server serves one client at a time, so every request in this
                    // test shares this one connection.
                    using (ShowController controller = new ShowController(mibeliaConfig.LocalArduinoPort))
                    {
                        string reply = controller.Ask("LAMP on\r\n");
                        Assert.StartsWith("2COM", reply);
                        Assert.EndsWith("\n\r", reply);
                        // Each board's answer must appear exactly once, so no board is left out
                        // and none is counted twice.
                        Assert.Equal(1, ShowController.CountOf(reply, "COM21:on"));
                        Assert.Equal(1, ShowController.CountOf(reply, "COM22:on"));

                        // Code byte 11 stands for "LAMP status", also with a trailing CR.
                        Assert.Equal(1, ShowController.CountOf(controller.Ask("\x0b\r"), "COM22:on"));
                        // Received holds everything COM22 was sent, so this shows that the code
                        // byte was written out as the full command text.
                        Assert.EndsWith("LAMP status\r\n", second.Device.Received);

                        // Code byte 10, a lone LF, stands for "LAMP off".
                        reply = controller.Ask("\n");
                        Assert.Equal(1, ShowController.CountOf(reply, "COM21:off"));
                        Assert.Equal(1, ShowController.CountOf(reply, "COM22:off"));

                        // A command that comes in two parts waits for its line end.
                        controller.Send("LAMP ");
                        // "LAMP " was sent and left to arrive on its own; only "on\r\n" completes
                        // the line, and then COM21 answers once.
                        Assert.Equal(1, ShowController.CountOf(controller.Ask("on\r\n"), "COM21:on"));
                    }
                }
                finally
                {
                    // The call sits in finally so that the serial ports and the server are closed
                    // even when an assertion fails.
                    avr.Stop();
                }
                // Stop ends the show controllers' server too.
                Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", mibeliaConfig.LocalArduinoPort));
            }
        }

        [Fact]
        public void DisabledModulesWhoseServerCannotStartTakeCommandsAndStopWithoutFailing()
        {
            // Port 0 makes the system pick a free loopback port, and keeping the listener open
            // blocks both managers' servers from starting on it.
            TcpListener taken = new TcpListener(IPAddress.Loopback, 0);
            taken.Start();
            try
            {
                int port = ((IPEndPoint)taken.LocalEndpoint).Port;
                MIBELIAConfiguration mibeliaConfig = new MIBELIAConfiguration(new Logger())
                {
                    CommunicationMethod = 3,
                    AVRCommunicationMethod = 0,
                    LocalIP = "127.0.0.1",
                    LocalPort = port,
                    LocalArduinoPort = port
                };
                MIBELIAToAVR avr = new MIBELIAToAVR(mibeliaConfig, new Logger());
                MIBELIAToSanyo sanyo = new MIBELIAToSanyo(mibeliaConfig, new Logger());

                // Since no connection was made, both commands are accepted and the answer lists
                // stay empty.
                avr.processCommand("LAMP on");
                sanyo.processCommand("CR0!");
                Assert.Empty(avr.getAnswers());
                Assert.Empty(sanyo.getAnswers());

                // The window stops every manager twice on its way out.
                avr.Stop();
                // The second Stop call must not throw, even though the server never started.
                avr.Stop();
                sanyo.Stop();
                sanyo.Stop();
            }
            finally
            {
                taken.Stop();
            }
        }
    }
}
