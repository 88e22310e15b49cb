// The loopback TCP listener the stand-in terminals share: the host connects out to it, and it
// serves one connection at a time through the terminal's Serve.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace RbaTerminal
{
	public abstract class LoopbackTerminal
	{
		readonly TcpListener _listener;
		Thread _acceptThread;
		protected NetworkStream _stream;

		protected LoopbackTerminal(int port)
		{
			_listener = new TcpListener(IPAddress.Loopback, port);
		}

		public int Port
		{
			get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
		}

		public void Start()
		{
			_listener.Start();
			_acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = GetType().Name };
			_acceptThread.Start();
		}

		public void Stop()
		{
			_listener.Stop();
			NetworkStream stream = _stream;
			if (stream != null)
				stream.Close();
		}

		void AcceptLoop()
		{
			try
			{
				while (true)
				{
					using (TcpClient client = _listener.AcceptTcpClient())
					{
						_stream = client.GetStream();
						Serve(_stream);
						_stream = null;
					}
				}
			}
			catch (SocketException)
			{
				// the listener was stopped (Mono throws InvalidOperationException for it)
			}
			catch (ObjectDisposedException)
			{
			}
			catch (InvalidOperationException)
			{
			}
		}

		protected abstract void Serve(NetworkStream stream);
	}
}
