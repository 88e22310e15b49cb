/*
 * Adapts a connected Bluetooth client's network stream to the library's generic stream device.
 * Reads, writes and asynchronous reads go straight to the stream. A zero-byte read or Dispose
 * closes the stream and client and raises Disconnected, and the _disconnected flag keeps repeated
 * teardown from raising that event more than once.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using InTheHand.Net.Sockets;

namespace MsrLib.Bluetooth
{
	#region BluetoothClientStreamDevice
	internal class BluetoothClientStreamDevice : IGenericStreamDevice, IDisposable
	{
		private readonly BluetoothClient _client;
		private bool _disconnected;
		private readonly System.IO.Stream _stream; // NetworkStream

		#region IGenericStreamDevice
		public int GetMSS ()
		{
			return 600;
		}
		#endregion

		#region IGenericDevice
		/// <summary>
		/// Add and remove are synchronized on the instance, so subscribers changing from several
		/// threads cannot lose each other's handlers.
		/// </summary>
		public event EventHandler Disconnected
		{
			[MethodImpl (MethodImplOptions.Synchronized)]
			add
			{
				this._disconnectedHandlers += value;
			}
			[MethodImpl (MethodImplOptions.Synchronized)]
			remove
			{
				this._disconnectedHandlers -= value;
			}
		}
		EventHandler _disconnectedHandlers;
		void OnDisconnected ()
		{
			// The delegate is copied first, so a concurrent unsubscribe cannot null it between the
			// check and the call.
			EventHandler handler = _disconnectedHandlers;
			if (handler != null)
				handler (this, EventArgs.Empty);
		}
		#endregion
		#region IGenericDevice Members
		public string DevicePath
		{
			get
			{
				return _client.RemoteEndPoint.Address.ToString ();
			}
		}

		public void Dispose ()
		{
			// Close and dispose errors are swallowed so that SetDisconnected still runs.
			try {
				_stream.Close ();
				_client.Dispose ();
			}
			catch { }
			SetDisconnected ();
		}
		#endregion
		#region IGenericStreamDevice Members

		public int Read (byte[] buffer, int offset, int count)
		{
			if (count == 0)
				return 0;
			int rv = _stream.Read (buffer, offset, count);
			// A zero return means the remote end closed the stream, so the device tears itself
			// down and raises Disconnected.
			if (rv == 0) {
				Dispose ();
			}
			return rv;
		}
		#endregion
		#region IRawDevice Members

		public void Write (byte[] buffer, int offset, int count)
		{
			int soffset = 0;
			while (soffset < count) {
				_stream.Write (buffer, offset + soffset, count - soffset);
				// Stream.Write sends the whole range or throws, so nwritten is always the
				// remaining count and the loop ends after one pass; a count of 0 skips the loop
				// entirely.
				int nwritten = count - soffset;
				if (nwritten <= 0)
					throw new Exception ("Write() returned " + nwritten);
				soffset += nwritten;
			}
		}
		#endregion

		protected void SetDisconnected ()
		{
			if (!_disconnected) {
				_disconnected = true;
				OnDisconnected ();
			}
		}
		#region Object Members

		public override string ToString ()
		{
			return String.Format ("[{0}]{1}", _client.RemoteMachineName, _client.RemoteEndPoint.ToString ());
		}
		#endregion

		#region Constructor
		public BluetoothClientStreamDevice (BluetoothClient client)
		{
			_client = client;
			_stream = _client.GetStream ();
		}
		#endregion

		#region IGenericDeviceStream Members

		public int PreferredReceiveBufferLength
		{
			get { return this.GetMSS (); }
		}

		public System.IAsyncResult BeginRead
				(byte[] buffer, int offset, int count,
				AsyncCallback callback, object state)
		{
			return _stream.BeginRead (buffer, offset, count, callback, state);
		}
		public int EndRead (IAsyncResult asyncResult)
		{
			return _stream.EndRead (asyncResult);
		}
		#endregion
	}
	#endregion
}
