// Stands in for InTheHand.Net (32feet.NET Bluetooth), only the members MsrLib calls. Addresses
// parse and print for real; there is no Bluetooth stack here, so Connect finds no device.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace InTheHand.Net
{
	public sealed class BluetoothAddress
	{
		private readonly long _address;

		private BluetoothAddress(long address)
		{
			_address = address;
		}

		/// <summary>
		/// Takes twelve hex digits, with or without ':' or '-' between the bytes.
		/// </summary>
		public static BluetoothAddress Parse(string s)
		{
			string hex = s.Replace(":", "").Replace("-", "");
			if (hex.Length != 12)
				throw new FormatException("Invalid Bluetooth address: " + s);
			return new BluetoothAddress(Convert.ToInt64(hex, 16));
		}

		/// <summary>
		/// "C" gives "00:11:22:33:44:55"; any other format twelve hex digits.
		/// </summary>
		public string ToString(string format)
		{
			string hex = _address.ToString("X12");
			if (format != "C")
				return hex;
			string[] bytes = new string[6];
			for (int i = 0; i < 6; i++)
				bytes[i] = hex.Substring(i * 2, 2);
			return string.Join(":", bytes);
		}

		public override string ToString()
		{
			return ToString(null);
		}
	}

	public sealed class BluetoothEndPoint : EndPoint
	{
		public BluetoothEndPoint(BluetoothAddress address, Guid service, int port)
		{
			Address = address;
			Service = service;
			Port = port;
		}

		public BluetoothAddress Address { get; private set; }
		public Guid Service { get; private set; }
		public int Port { get; private set; }

		public override string ToString()
		{
			return Address.ToString("C") + ":" + Service.ToString("D");
		}
	}
}

namespace InTheHand.Net.Bluetooth
{
	public static class BluetoothService
	{
		public static readonly Guid SerialPort = new Guid("00001101-0000-1000-8000-00805F9B34FB");
	}
}

namespace InTheHand.Net.Sockets
{
	/// <summary>
	/// No Bluetooth radio exists here, so Connect never reaches a device and a client never
	/// becomes connected.
	/// </summary>
	public sealed class BluetoothClient : IDisposable
	{
		public BluetoothEndPoint RemoteEndPoint { get { return null; } }

		public string RemoteMachineName { get { return null; } }

		public void Connect(BluetoothEndPoint remoteEP)
		{
			throw new SocketException((int)SocketError.HostUnreachable);
		}

		public Stream GetStream()
		{
			throw new InvalidOperationException("Not connected");
		}

		public void Dispose()
		{
		}
	}
}
