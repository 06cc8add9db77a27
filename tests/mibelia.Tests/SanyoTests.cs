/*
 * Drives the Sanyo bridge end to end: a show controller sends commands over TCP, the bridge
 * forwards them to fake projectors on two loopback addresses or on serial links, and the tests
 * check the combined reply and what each projector received. Replies start with the answer count,
 * followed by ip:answer or port:answer entries. A projector that cannot be reached or rejects the
 * pin answers ERR.
 */
using System.Collections.Generic;
using mibelia.LogBase;
using Xunit;

namespace mibelia.Tests
{
    public class SanyoTests
    {
        /// <summary>
        /// Builds a configuration for projectors reached by TCP; both loopback addresses share one
        /// port, so the fake projectors are told apart only by their address.
        /// </summary>
        private static MIBELIAConfiguration config(int beamerPort, string pin)
        {
            return new MIBELIAConfiguration(new Logger())
            {
                CommunicationMethod = 2,
                LocalIP = "127.0.0.1",
                LocalPort = ShowController.FreePort(),
                BeamerIPs = new List<string> { "127.0.0.1", "127.0.0.2" },
                BeamerTCPPort = beamerPort,
                Pin = pin
            };
        }

        /// <summary>
        /// A fake projector that greets with a password prompt and rejects any pin but the given
        /// one.
        /// </summary>
        private static Device projector(string ip, int port, string pin)
        {
            return new Device(ip, port, "\r\n", Device.Sanyo) { Greeting = "PASSWORD:\r", Pin = pin };
        }

        [Fact]
        public void EveryCommandReachesEveryProjectorWithTheConfiguredPin()
        {
            int port = ShowController.FreePort();
            using (Device first = projector("127.0.0.1", port, "1234"))
            using (Device second = projector("127.0.0.2", port, "1234"))
            {
                MIBELIAConfiguration mibeliaConfig = config(port, "1234");
                // The bridge is never started explicitly, yet the controller below is answered on
                // LocalPort, so constructing the bridge is enough to serve it.
                MIBELIAToSanyo sanyo = new MIBELIAToSanyo(mibeliaConfig, new Logger());

                using (ShowController controller = new ShowController(mibeliaConfig.LocalPort))
                {
                    string reply = controller.Ask("CR0 CR1!");

                    // Two commands sent to two projectors give the leading count 4, and each
                    // projector answers CR0 with 00 and CR1 with 1.
                    Assert.StartsWith("4127.0.0.", reply);
                    foreach (string answer in new[] { "127.0.0.1:00", "127.0.0.1:1", "127.0.0.2:00", "127.0.0.2:1" })
                        Assert.Equal(1, ShowController.CountOf(reply, answer));

                    // Code byte 60 stands for the configured status commands.
                    mibeliaConfig.CmdsSTATUSREAD = new List<string> { "CR1", "CR0" };
                    // The configuration was changed after the bridge was built, and this command
                    // already uses the new list.
                    reply = controller.Ask("<");
                    Assert.Equal(2, ShowController.CountOf(reply, "127.0.0.2:00") + ShowController.CountOf(reply, "127.0.0.2:1"));
                    // The pin is sent again before each command, so it appears before both CR1 and
                    // CR0, in the configured order.
                    Assert.EndsWith("1234\r\nCR1\r\n\r1234\r\nCR0\r\n\r", second.Received);

                    // Code byte 13, a lone CR, stands for the configured CMDsUnBlank.
                    mibeliaConfig.CmdsUNBLANK = new List<string> { "CR1" };
                    Assert.Equal(1, ShowController.CountOf(controller.Ask("\r"), "127.0.0.2:1"));
                    Assert.EndsWith("1234\r\nCR1\r\n\r", second.Received);
                }
                sanyo.Stop();
            }
        }

        [Fact]
        public void OnAutodetectedSerialPortsAPortThatDoesNotOpenAnswersERRAndTheOthersAnswerToo()
        {
            using (SerialLink projector = new SerialLink("COM51", "\r\n", Device.Sanyo))
            {
                MIBELIAConfiguration mibeliaConfig = new MIBELIAConfiguration(new Logger())
                {
                    CommunicationMethod = 0,
                    LocalIP = "127.0.0.1",
                    LocalPort = ShowController.FreePort(),
                    DynamicBeamerSerialPorts = new List<string> { "COM51", "COM59" }
                };
                MIBELIAToSanyo sanyo = new MIBELIAToSanyo(mibeliaConfig, new Logger());

                using (ShowController controller = new ShowController(mibeliaConfig.LocalPort))
                {
                    // Only COM51 exists, so it gives two answers, and COM59, which cannot be
                    // opened, adds a single ERR, giving the count 3.
                    string reply = controller.Ask("CR0 CR1!");

                    Assert.StartsWith("3COM5", reply);
                    Assert.Equal(1, ShowController.CountOf(reply, "COM51:00"));
                    Assert.Equal(1, ShowController.CountOf(reply, "COM51:1"));
                    Assert.Equal(1, ShowController.CountOf(reply, "COM59:ERR"));
                }
                sanyo.Stop();
            }
        }

        [Fact]
        public void WithoutAConfiguredPinTheDefaultIsSentAndAWrongOneGivesERR()
        {
            int port = ShowController.FreePort();
            using (Device first = projector("127.0.0.1", port, "0000"))
            using (Device second = projector("127.0.0.2", port, "4321"))
            {
                // An empty pin makes the bridge send its default, which the first projector, set
                // to 0000, accepts; the second, set to 4321, rejects it, and its answer becomes
                // ERR.
                MIBELIAConfiguration mibeliaConfig = config(port, "");
                MIBELIAToSanyo sanyo = new MIBELIAToSanyo(mibeliaConfig, new Logger());

                using (ShowController controller = new ShowController(mibeliaConfig.LocalPort))
                {
                    string reply = controller.Ask("CR0!");

                    Assert.Equal(1, ShowController.CountOf(reply, "127.0.0.1:00"));
                    Assert.Equal(1, ShowController.CountOf(reply, "127.0.0.2:ERR"));
                }
                sanyo.Stop();
            }
        }
    }
}
