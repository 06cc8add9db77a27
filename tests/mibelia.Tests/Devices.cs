using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using mibelia;
using mibelia.LogBase;
using Xunit;

// The devices stand on serial links in the working folder, which the tests share.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace mibelia.Tests
{
    /// <summary>
    /// Plays a device behind a TCP listener: a projector on the network, or, through a
    /// SerialLink, a projector or AVR board on a serial port. Every command ends with one of the
    /// terminators, and the text since the last "*", CR or LF is handed to the answer function.
    /// A probe for another kind of device may leave text before a command, so the answer
    /// functions go by how the text ends.
    /// </summary>
    public class Device : IDisposable
    {
        private readonly TcpListener _listener;
        private readonly string _terminators;
        private readonly Func<string, string> _answer;
        private readonly StringBuilder _received = new StringBuilder();

        /// <summary>Sent when a client connects.</summary>
        public string Greeting;

        /// <summary>When set, the first command of a connection must be it: "Hello", else the device hangs up.</summary>
        public string Pin;

        public Device(string address, int port, string terminators, Func<string, string> answer)
        {
            _terminators = terminators;
            _answer = answer;
            _listener = new TcpListener(IPAddress.Parse(address), port);
            _listener.Start();
            new Thread(acceptLoop) { IsBackground = true }.Start();
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public string Received
        {
            get { lock (_received) return _received.ToString(); }
        }

        private void acceptLoop()
        {
            try
            {
                while (true)
                {
                    Socket client = _listener.AcceptSocket();
                    new Thread(() => serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // stopped
            }
        }

        private void serve(Socket client)
        {
            using (client)
            {
                try
                {
                    if (Greeting != null)
                        client.Send(Encoding.ASCII.GetBytes(Greeting));
                    bool needPin = Pin != null;
                    StringBuilder segment = new StringBuilder();
                    byte[] buffer = new byte[256];
                    int count;
                    while ((count = client.Receive(buffer)) > 0)
                    {
                        foreach (char c in Encoding.ASCII.GetString(buffer, 0, count))
                        {
                            lock (_received) _received.Append(c);
                            if (_terminators.IndexOf(c) < 0)
                            {
                                segment.Append(c);
                                continue;
                            }
                            string command = segment.ToString();
                            command = command.Substring(command.LastIndexOfAny(new[] { '*', '\r', '\n' }) + 1);
                            segment.Clear();
                            if (command.Length == 0)
                                continue;
                            if (needPin)
                            {
                                if (command != Pin)
                                    return;
                                needPin = false;
                                client.Send(Encoding.ASCII.GetBytes("Hello\r"));
                                continue;
                            }
                            string reply = _answer(command);
                            if (reply != null)
                                client.Send(Encoding.ASCII.GetBytes(reply));
                        }
                    }
                }
                catch (SocketException)
                {
                    // the other side has gone
                }
            }
        }

        public void Dispose()
        {
            _listener.Stop();
        }

        /// <summary>
        /// A Seemile projector: "key=value" sets, "key=?" asks; both answer "*key=VALUE#".
        /// Commands end with "!" (old command set) or "#" (new one).
        /// </summary>
        public static Func<string, string> Seemile()
        {
            Dictionary<string, string> settings = new Dictionary<string, string>();
            return command =>
            {
                string[] keyValue = command.Split('=');
                if (keyValue.Length != 2)
                    return null;
                if (keyValue[1] != "?")
                    settings[keyValue[0]] = keyValue[1];
                string value;
                settings.TryGetValue(keyValue[0], out value);
                return $"*{keyValue[0]}={(value ?? "off").ToUpper()}#\r\n";
            };
        }

        /// <summary>
        /// A Sanyo-type projector: "CR0" gives the status "00", "CR1" the input "1", any other
        /// command "?". Commands end with CR or LF.
        /// </summary>
        public static string Sanyo(string command)
        {
            return command.EndsWith("CR0") ? "00\r" : command.EndsWith("CR1") ? "1\r" : "?\r";
        }

        /// <summary>
        /// An AVR lamp board: "get ID" gives its number, "LAMP on", "LAMP off" and "LAMP status"
        /// the lamp state it keeps; it does not answer other lines.
        /// </summary>
        public static Func<string, string> AVR(int id)
        {
            string lamp = "off";
            return command =>
            {
                if (command.EndsWith("get ID")) return $"{id}\r\n";
                if (command.EndsWith("LAMP on")) lamp = "on";
                else if (command.EndsWith("LAMP off")) lamp = "off";
                else if (!command.EndsWith("LAMP status")) return null;
                return lamp + "\r\n";
            };
        }

        /// <summary>
        /// A Vivitek projector: its status query gives "P" and the status digit.
        /// </summary>
        public static string Vivitek(string command)
        {
            return command.EndsWith("V99G0007") ? "P1\r" : null;
        }
    }

    /// <summary>
    /// A serial port COM&lt;n&gt; in the working folder: a socat pseudo-terminal whose other end is
    /// a Device. Disposing it removes the port.
    /// </summary>
    public class SerialLink : IDisposable
    {
        private readonly Process _socat;
        public readonly Device Device;
        public readonly string Name;

        public SerialLink(string name, string terminators, Func<string, string> answer)
        {
            Name = name;
            Device = new Device("127.0.0.1", 0, terminators, answer);
            _socat = Process.Start(new ProcessStartInfo("socat", $"pty,link={name},raw,echo=0 tcp:127.0.0.1:{Device.Port}") { UseShellExecute = false });
            for (int i = 0; i < 100 && !File.Exists(name); i++)
                Thread.Sleep(50);
            Assert.True(File.Exists(name), $"socat made no link {name}");
        }

        public void Dispose()
        {
            if (!_socat.HasExited)
                _socat.Kill();
            _socat.WaitForExit();
            File.Delete(Name);
            Device.Dispose();
        }
    }

    /// <summary>
    /// A show controller on one connection to a manager's TCP server, which serves one at a time.
    /// </summary>
    public class ShowController : IDisposable
    {
        private readonly TcpClient _client;

        public ShowController(int port)
        {
            _client = new TcpClient("127.0.0.1", port) { ReceiveTimeout = 30000 };
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Sends a part of a request, which waits a moment so that it arrives on its own.
        /// </summary>
        public void Send(string part)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(part);
            _client.GetStream().Write(bytes, 0, bytes.Length);
            Thread.Sleep(300);
        }

        /// <summary>
        /// Sends a request and returns the reply, which ends with LF CR.
        /// </summary>
        public string Ask(string request)
        {
            NetworkStream stream = _client.GetStream();
            byte[] bytes = Encoding.ASCII.GetBytes(request);
            stream.Write(bytes, 0, bytes.Length);
            StringBuilder reply = new StringBuilder();
            while (!reply.ToString().EndsWith("\n\r"))
            {
                int b = stream.ReadByte();
                if (b < 0)
                    break;
                reply.Append((char)b);
            }
            return reply.ToString();
        }

        public void Dispose()
        {
            _client.Close();
        }

        /// <summary>
        /// How often "port:answer " stands in a reply.
        /// </summary>
        public static int CountOf(string reply, string portAnswer)
        {
            int count = 0;
            for (int i = reply.IndexOf(portAnswer + " "); i >= 0; i = reply.IndexOf(portAnswer + " ", i + 1))
                count++;
            return count;
        }
    }
}
