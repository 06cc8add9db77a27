/*
 * Starts a TCP server limited to one connection and checks that a second client is refused with a
 * busy message, and that once the first client leaves, a new one is served normally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using mibelia.LogBase;
using Xunit;

namespace mibelia.Tests
{
    public class TcpServerTests
    {
        [Fact]
        public void AClientBeyondTheLimitIsTurnedAwayUntilTheConnectedOneLeaves()
        {
            int port = ShowController.FreePort();
            string received = null;
            TcpServer server = new TcpServer(new MIBELIAToSanyo.TCPHandler(), "127.0.0.1", port, 1,
                command => received = command,
                () => new List<Tuple<string, string>> { Tuple.Create("COM1", "00") }, new Logger());
            Assert.True(server.Start());
            try
            {
                using (TcpClient first = new TcpClient("127.0.0.1", port))
                {
                    // Waits up to 2 s for the server to count the first client before the second
                    // one connects.
                    for (int i = 0; i < 100 && server.CurrentConnections == 0; i++)
                        Thread.Sleep(20);
                    // ReadToEnd can only return because the server closes the refused connection
                    // after the busy text.
                    using (TcpClient second = new TcpClient("127.0.0.1", port))
                        Assert.Equal("MIBELIA: TCP Server busy", new StreamReader(second.GetStream()).ReadToEnd());
                }

                for (int i = 0; i < 100 && server.CurrentConnections > 0; i++)
                    Thread.Sleep(20);
                // One answer gives count 1, then COM1:00 with a trailing space, then \n\r.
                using (ShowController controller = new ShowController(port))
                    Assert.Equal("1COM1:00 \n\r", controller.Ask("CR0!"));
                // The command callback gets the raw text, terminator included.
                Assert.Equal("CR0!", received);
            }
            finally
            {
                server.Stop();
            }
        }
    }
}
