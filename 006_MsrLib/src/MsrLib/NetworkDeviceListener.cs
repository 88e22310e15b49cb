/*
 * Accepts TCP connections on an IPv4 address and port and reports each one, through the callback
 * object, as a newly attached device of a fixed type. Start binds and listens, and each completed
 * accept starts the next one as long as the listening socket is still the current one. Stop clears
 * the field before closing the socket, which lets pending accept callbacks notice the shutdown.
 * FindDevices returns null, so devices appear only through callbacks.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace MsrLib
{
	public class NetworkDeviceListener : IMsrDeviceEnumerator
	{
		private string _deviceType;

		private int _port;

		private IPAddress _address;

		private Socket _socket;

		protected IMsrDeviceEnumeratorCallbacks _callbacks;

		private bool _enableKeepAlive;

		private int _keepAliveInterval;

		private int _keepAliveRetry;

		public EndPoint LocalEndPoint
		{
			get
			{
				Socket socket = _socket;
				if (socket != null)
				{
					return socket.LocalEndPoint;
				}
				return null;
			}
		}

		public string DeviceType
		{
			get
			{
				return _deviceType;
			}
			protected set
			{
				_deviceType = value;
			}
		}

		public bool EnableKeepAlive
		{
			get
			{
				return _enableKeepAlive;
			}
			set
			{
				_enableKeepAlive = value;
			}
		}

		public int KeepAliveInterval
		{
			get
			{
				return _keepAliveInterval;
			}
			set
			{
				_keepAliveInterval = value;
			}
		}

		public int KeepAliveRetry
		{
			get
			{
				return _keepAliveRetry;
			}
			set
			{
				_keepAliveRetry = value;
			}
		}

		public NetworkDeviceListener(int port, string deviceType)
			: this(IPAddress.Any, port, deviceType)
		{
		}

		public NetworkDeviceListener(IPAddress address, int port, string deviceType)
		{
			if (deviceType == null)
			{
				throw new ArgumentNullException("deviceType");
			}
			_address = address;
			_port = port;
			_deviceType = deviceType;
		}

		public void SetCallbackObject(IMsrDeviceEnumeratorCallbacks callbacks)
		{
			_callbacks = callbacks;
		}

		/// <summary>
		/// SetCallbackObject must be called before clients connect, because accepted connections
		/// and accept errors use the callbacks without a null check.
		/// </summary>
		public void Start()
		{
			_socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			_socket.Bind(new IPEndPoint(_address, _port));
			_socket.Listen(5);
			_socket.BeginAccept(ClientConnected, _socket);
		}

		public EnumeratedDeviceCollection FindDevices(bool manuallyTriggered)
		{
			return null;
		}

		/// <summary>
		/// Setting the field to null before closing means the accept callback that completes during
		/// the close sees a mismatch, so it neither logs nor re-arms.
		/// </summary>
		public void Stop()
		{
			Socket socket = _socket;
			_socket = null;
			socket.Close();
		}

		protected virtual void ProcessNewClient(Socket client)
		{
			SocketDevice dev = new SocketDevice(client);
			_callbacks.DeviceAttached(new EnumeratedSocketDevice(DeviceType, dev));
		}

		private void ClientConnected(IAsyncResult iar)
		{
			Socket socket = (Socket)iar.AsyncState;
			bool rearmed = false;
			try
			{
				Socket client = socket.EndAccept(iar);
				// Re-arms before handling the client, so a slow or failing ProcessNewClient does
				// not hold up the next accept. The flag prevents a second re-arm in the catch
				// block.
				if (socket == _socket)
				{
					rearmed = true;
					socket.BeginAccept(ClientConnected, socket);
				}
				client.NoDelay = true;
				if (EnableKeepAlive)
				{
					NetworkUtil.SetKeepAliveTimes(client, EnableKeepAlive, KeepAliveInterval, KeepAliveRetry);
				}
				ProcessNewClient(client);
			}
			catch (Exception ex)
			{
				if (_socket == socket)
				{
					_callbacks.Logger.LogMessage(Logging.MsrLogLevel.Warning, "Unhandled exception in EndAccept(): {0}", ex);
					if (!rearmed)
					{
						try
						{
							socket.BeginAccept(ClientConnected, socket);
						}
						catch (ObjectDisposedException)
						{
						}
					}
				}
			}
		}

		public override string ToString()
		{
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.Append("NetworkDeviceListener(").Append(_address).Append(':')
				.Append(_port)
				.Append(", ")
				.Append(DeviceType)
				.Append(')');
			return stringBuilder.ToString();
		}
	}
}
