/*
 * Keeps one TCP connection to a fixed host and port and exchanges ASCII text over it. Connect
 * opens a fresh TcpClient and waits up to the given number of seconds; only on success does it
 * keep the stream and set the connected flag. Write and Read do nothing until then. Every step
 * that touches the client or stream runs under one lock, so calls from different threads take
 * turns. A failing write or read closes the connection, and Connect must then be called again.
 */
using System;
using System.IO.Ports;
using System.Net.Sockets;
using System.Threading;
using System.Text;
using System.IO.Pipes;

namespace mibelia
{
    public class MIBELIANetworkConnection
    {
        private string _ip;
        private int _port;
        /// <summary>
        /// Turns true only once the stream is obtained, and false again once Disconnect closes the
        /// stream and client.
        /// </summary>
        private bool _isConnected;
        TcpClient _client;
        NetworkStream _stream;

        // Thread sync object.
        private readonly Object _locker = new Object();

        /// <summary>
        /// Passed to BeginConnect, but Connect learns the outcome by waiting on the result's wait
        /// handle instead.
        /// </summary>
        private void _connectCallback(IAsyncResult ar)
        {

        }

        public MIBELIANetworkConnection(string IP, int port)
        {
            lock (_locker)
            {
                _ip = IP;
                _port = port;
                _isConnected = false;
                _client = new TcpClient();
            }
        }

        ~MIBELIANetworkConnection()
        {
            if (this == null) return; // d'oh! external programs will end the process and kill threads

            if (_isConnected) Disconnect();
        }

        public void Connect(int connectTimeout)
        {
            if (this == null) return; // d'oh! external programs will end the process and kill threads

            if (_isConnected) return; // alreay connected to ip
            
            lock(_locker)
            {
                try
                {
                    // Disconnect closes the client, and a closed TcpClient cannot connect again.
                    _client = new TcpClient();
                    IAsyncResult result = _client.BeginConnect(_ip, _port, new AsyncCallback(_connectCallback), _client);
                    // The wait's return value is ignored, so success is judged from Connected
                    // below; a 3-second timeout that runs out leaves Connected false and the
                    // connection is not made.
                    result.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(connectTimeout));
                    if(!_client.Connected)
                    {
                        throw new Exception($"Failed to connect to {_ip}:{_port}");
                    }
                    _client.EndConnect(result);
                    _stream = _client.GetStream();
                    _isConnected = true;
                }
                catch (Exception) 
                {
                     
                }    
            }
        }

        public void Disconnect()
        {
            if (this == null) return; // d'oh! external programs will end the process and kill threads

            if (!_isConnected) return; // no open ip

            lock(_locker)
            {
                try
                {
                    _stream.Close();
                    _client.Close();
                    _isConnected = false;
                }
                catch (Exception)
                {

                }
            }
        }

        public void Write(string s)
        {
            if (this == null) return; // d'oh! external programs will end the process and kill threads

            if (!_isConnected) return;

            lock(_locker)
            {
                try
                {
                    Byte[] sendBytes = System.Text.Encoding.ASCII.GetBytes(s);
                    _stream.Write(sendBytes, 0, sendBytes.Length);
                }
                catch(Exception)
                {
                    // Disconnect takes _locker again on the same thread, and Monitor locks allow
                    // that, so this call does not block.
                    Disconnect();
                }
            }
        }

        public string Read()
        {
            if (this == null) return String.Empty; // d'oh! external programs will end the process and kill threads

            if (!_isConnected) return String.Empty;

            StringBuilder b = new StringBuilder();

            lock(_locker)
            {
                try
                {
                    if (_stream.CanRead)
                    {
                        Byte[] readBytes = new Byte[1024];
                        int x = 0;
                        do
                        {
                            // The first Read blocks until at least one byte arrives, and the loop
                            // keeps reading while more is already buffered. With 1500 bytes
                            // waiting, the first pass takes up to 1024 bytes and a later pass the
                            // rest.
                            x = _stream.Read(readBytes, 0, readBytes.Length);
                            b.AppendFormat("{0}", System.Text.Encoding.ASCII.GetString(readBytes, 0, x));
                        }
                        while (_stream.DataAvailable);
                    }
                }
                catch(Exception) {
                    // Text read before the failure is dropped, so a failed read returns an empty
                    // string, just as Read does when not connected.
                    b.Clear();
                    Disconnect();
                }
            }
            return b.ToString();

        }
    }
}
