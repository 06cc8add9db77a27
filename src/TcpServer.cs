using System;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using mibelia.LogBase;

namespace mibelia
{
	/// <summary>
	/// Hands a show controller's command string to the manager that serves it.
	/// </summary>
	public delegate void processCommandDelegate( string command );

	/// <summary>
	/// Returns the manager's (port, answer) pairs of the last command.
	/// </summary>
	public delegate List<Tuple<string, string>> getAnswersDelegate( );

	/// <summary>
	/// The state of one accepted client connection, handed to the TcpConnectionHandler.
	/// </summary>
	public class TCPConnectionState
	{
		internal Socket _socket;
		internal TcpServer _server;
		internal TcpConnectionHandler _provider;
		internal byte[] _buffer;

		public EndPoint RemoteEndPoint
		{
			get { return _socket.RemoteEndPoint; }
		}

		/// <summary>
		/// The number of received bytes waiting to be read.
		/// </summary>
		public int AvailableData
		{
			get { return _socket.Available; }
		}

		public int Read( byte[] buffer, int offset, int count )
		{
			return _socket.Receive( buffer, offset, count, SocketFlags.None );
		}

		public void Write( byte[] buffer, int offset, int count )
		{
			_socket.Send( buffer, offset, count, SocketFlags.None );
		}

		public void WriteByte( byte value )
		{
			Write( new byte[] { value }, 0, 1 );
		}

		/// <summary>
		/// Closes the connection and removes it from its server.
		/// </summary>
		public void EndConnection( )
		{
			_server.DropConnection( this );
		}
	}

	/// <summary>
	/// The abstract class that provides the protocol code when used by TcpServer.
	/// </summary>
	public abstract class TcpConnectionHandler : ICloneable
	{
				/// <summary>
		/// Optional cloning method when a clone of the provider object is needed.
		/// </summary>
		/// <returns>A running copy of the provider object.</returns>
		public virtual object Clone()
		{
			// Every accepted connection clones the provider (see ConnectionReady_Handler), so
			// derived handlers must override this.
			throw new Exception("Derived clases must override Clone method.");
		}

		/// <summary>
		/// Called when a new connection has been accepted.
		/// </summary>
		/// <param name="conn">The TCP state that refers to the new connection.</param>
		public abstract void OnAcceptConnection( TCPConnectionState conn );	
		
		/// <summary>
		/// Called when data is waiting for your provider to process.
		/// </summary>
		/// <param name="conn">The TCP client ceonnection.</param>
		/// <param name="processFunc">Delegate to command processing function.</param>
		/// <param name="getAnswerFunc">Delegate to get last answers function.</param>
		/// <param name="extlogger">Reference to the logger.</param>
		public abstract void OnReceiveData( TCPConnectionState conn, processCommandDelegate processFunc, getAnswersDelegate getAnswerFunc, Logger extlogger );
		
		/// <summary>
		/// Called just before a connection gets dropped.
		/// </summary>
        /// <param name="conn">The TCP client connection that we get disconnected from.</param>
		public abstract void OnDropConnection( TCPConnectionState conn );
	}

    /// <summary>
    /// TCPServer to handle the TCP connections to the Show Controller.
    /// </summary>
	public class TcpServer
	{
		#region fields
		private int _port;
		private string _ipAddress;
        private int _maxConnections = 1;
		private processCommandDelegate _processFunc;
        private getAnswersDelegate _getAnswersFunc;
        private Logger _logger;
		#endregion
		#region private vars
		private Socket _listener;
		private TcpConnectionHandler _provider;
		private ArrayList _activeConnections;

		private AsyncCallback ConnectionReady;
		private WaitCallback AcceptConnection;
		private AsyncCallback ReceivedDataReady;
		#endregion

        /// <summary>
        /// Constructor for the TCPServer class.
        /// </summary>
        /// <param name="provider">TcpConnectionHandler object handling the incoming TCP connections.</param>
        /// <param name="ipAddress">The IP address of the TCP server.</param>
        /// <param name="port">The TCP port of the server.</param>
        /// <param name="maxConnections">The maximum number of TCP clients allowed to connect to the server simultaneously</param>
        /// <param name="processFunc">Delegate function to call for the processing of incoming TCP commands.</param>
        /// <param name="getAnswersFunc">Delegate function to call retrieving the current MIBELIA processing status.</param>
        /// <param name="extlogger">Reference to an existing (already created and already running) Logger.</param>
		public TcpServer( TcpConnectionHandler provider, string ipAddress, int port, int maxConnections, processCommandDelegate processFunc, getAnswersDelegate getAnswersFunc, Logger extlogger )
		{
            _logger = extlogger;
            
            _logger.Info(string.Format("\nInitializing the TCP server at {0}:{1} ... ", ipAddress, port));

			_ipAddress = ipAddress;
			_port = port;
			_maxConnections = maxConnections;
			_provider = provider;
			_processFunc = processFunc;
			_getAnswersFunc = getAnswersFunc;
            _logger = extlogger;

			// If either delegate is null, _listener stays null; Start then throws inside its try
			// and returns false.
			if (processFunc != null && getAnswersFunc != null)
			{
				_listener = new Socket( AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp );
				_activeConnections = new ArrayList();
				ConnectionReady = new AsyncCallback( ConnectionReady_Handler );
				AcceptConnection = new WaitCallback( AcceptConnection_Handler );
				ReceivedDataReady = new AsyncCallback( ReceivedDataReady_Handler );

                _logger.Info("OK.\n");
			}
			else
				_logger.Error("FAIL !!!\n");
		}

		/// <summary>
		/// Starts the TCP server and let it begin to listen for incoming connections.
		/// </summary>
		/// <returns>True, when the TCP server could be successfully started.</returns>
		public bool Start()
		{
			try
			{
                _logger.Info(string.Format("Starting the TCP server at {0}:{1} ... ", _ipAddress, _port));
                // IPAddress.Parse throws on a malformed address, which Start reports as false.
                // Only the given address is bound.
                _listener.Bind(new IPEndPoint(IPAddress.Parse(_ipAddress), _port)); // to bind on all interfaces use IPAddress.Any
				// The backlog only limits pending connections; the limit on accepted clients is
				// enforced in ConnectionReady_Handler.
				_listener.Listen( _maxConnections );
				// Only one accept is outstanding at a time; ConnectionReady_Handler re-arms it
				// after every connection.
				_listener.BeginAccept( ConnectionReady, null );
                _logger.Info(string.Format("OK.\nTCP server is waiting for max. {0} clients to connect ...\n\n", _maxConnections));
				return true;
			}
			catch
			{
                _logger.Error("FAIL !!!\n\n");
				return false;
			}
		}
		
		/// <summary>
		/// Called when a new connection is ready to be made.
		/// </summary>
        /// <param name="asyncResult">System.IAsyncResult object of the asynchronously executed action.</param>
		private void ConnectionReady_Handler( IAsyncResult asyncResult )
		{
			lock (this)
			{
				// Stop closes the listener and sets it to null under the same lock, which
				// completes the pending accept; this check returns before EndAccept runs on a
				// closed listener.
				if ( _listener == null )
					return;

				Socket client = _listener.EndAccept( asyncResult );
                string remoteIP = ((IPEndPoint)client.RemoteEndPoint).Address.ToString();

				// A client over the limit gets a short message and is closed; it is never added to
				// _activeConnections.
				if ( _activeConnections.Count >= _maxConnections )
				{
                    _logger.Info(string.Format("Client {0} tried to connect but the TCP server has reached the max. connection count of {1}.\n\n", remoteIP, _maxConnections));
					string msg = "MIBELIA: TCP Server busy";
					// msg.Length is used as the byte count, which equals the UTF-8 length only
					// because the message is ASCII.
					client.Send( Encoding.UTF8.GetBytes(msg), 0, msg.Length, SocketFlags.None );
					client.Shutdown( SocketShutdown.Both );
					client.Close();
				}
				else
				{
                    _logger.Info(string.Format("Client {0} has successfully connected to the TCP server. \n\n", remoteIP));
					TCPConnectionState state = new TCPConnectionState();
					state._socket = client;
					state._server = this;
					// Each connection gets its own provider clone, so per-connection handler state
					// is not shared.
					state._provider = (TcpConnectionHandler)_provider.Clone();
					state._buffer = new byte[4];

					_activeConnections.Add( state );
					
					// The accept callback runs on the thread pool, outside the lock, so a slow
					// handler does not hold up further accepts.
					ThreadPool.QueueUserWorkItem( AcceptConnection, state );
				}
				
				_listener.BeginAccept( ConnectionReady, null );
			}
		}

		private void AcceptConnection_Handler( Object o )
		{
			TCPConnectionState state = o as TCPConnectionState;
			
			try
			{
				state._provider.OnAcceptConnection( state );
			}
			catch
			{
				// ignore
			}

			// A zero-byte receive completes when data arrives or the peer closes, without
			// consuming anything; the provider reads the actual data in OnReceiveData.
			if ( state._socket.Connected )
				state._socket.BeginReceive( state._buffer, 0, 0, 0, ReceivedDataReady, state );
		}

		private void ReceivedDataReady_Handler( IAsyncResult asyncResult )
		{
			TCPConnectionState state = asyncResult.AsyncState as TCPConnectionState;
			try
			{
				state._socket.EndReceive( asyncResult );
			}
			catch
			{
				// A reset peer, or Stop closing the socket, fails the receive. The socket is no
				// longer usable, so it is closed and forgotten; Stop has forgotten its own already.
				lock (this)
				{
					_activeConnections.Remove( state );
					state._socket.Close( );
				}
				return;
			}

			// Once the zero-byte receive completes, no available data is taken to mean the peer
			// has closed the connection.
			if ( state._socket.Available == 0 )
				DropConnection( state );
			else
			{
				try
				{
					state._provider.OnReceiveData( state, _processFunc, _getAnswersFunc, _logger);
				}
				catch (Exception e)
				{
					_logger.Error(string.Format("TCP server at {0}:{1} failed to process the received data --> {2}\n", _ipAddress, _port, e.Message));
				}

				// The receive is re-armed only while the socket is still connected, since the
				// provider may have closed it.
				if ( state._socket.Connected )
					state._socket.BeginReceive( state._buffer, 0, 0, 0, ReceivedDataReady, state );
			}
		}

		/// <summary>
		/// This method stops the TCP server and all running threads and sockets.
		/// </summary>
		public void Stop()
		{
			lock (this)
			{
                _logger.Info(string.Format("\tShutting down the TCP server at {0}:{1} ... ", _ipAddress, _port));

				// Closing the listener completes the outstanding BeginAccept;
				// ConnectionReady_Handler then sees the null listener and returns. A second Stop
				// finds it null and has nothing to close.
				_listener?.Close( );
				_listener = null;

				foreach (Object o in _activeConnections)
				{
					TCPConnectionState state = o as TCPConnectionState;
			
					try
					{
						state._provider.OnDropConnection( state );
					}
					catch
					{
						// ignore
					}
					
					state._socket.Shutdown( SocketShutdown.Both );
					state._socket.Close( );
				}

				_activeConnections.Clear( );

                _logger.Info("OK. \n\n");
			}
		}

		/// <summary>
		/// Drops a TCP client connection.
		/// </summary>
		/// <param name="conn">The TCP client connection that should be dropped.</param>
		internal void DropConnection( TCPConnectionState conn )
		{
			lock (this)
			{
                string remoteIP = ((IPEndPoint)conn.RemoteEndPoint).Address.ToString();
                _logger.Info(string.Format("\nClient {0} has disconnected from the TCP server.\n\n", remoteIP));

				conn._socket.Shutdown( SocketShutdown.Both );
				conn._socket.Close( );

				if ( _activeConnections.Contains( conn ) )
					_activeConnections.Remove( conn );
			}
		}

		/// <summary>
		/// Property to set or get the maximum number of allowed TCP client connections.
		/// </summary>
		public int MaxConnections
		{
			get { return _maxConnections; }
			// Not locked and not applied to the listen backlog; the new value only affects later
			// accepts, and lowering it never drops clients already connected.
			set { _maxConnections = value; }
		}

		/// <summary>
		/// Returns the current number of TCP clients connected to the SNAKE server.
		/// </summary>
		public int CurrentConnections
		{
			get
			{
				lock (this) { return _activeConnections.Count; }
			}
		}

		/// <summary>
		/// Returns the TCP server IP address.
		/// </summary>
		public string LocalIPAddress
		{
			get { return _ipAddress; }
		}
		
		/// <summary>
		/// Returns the TCP server port.
		/// </summary>
		public int LocalPort
		{
			get { return _port; }
		}

	}

}
