/*
 * Exposes Bluetooth devices offering the serial port service as an IMsrDeviceEnumerator by
 * forwarding each member to a BluetoothGenericDeviceEnumerator built with
 * BluetoothService.SerialPort.
 */
using System.Security.Permissions;
using System.Diagnostics.CodeAnalysis;
using MsrLib.Logging;

using InTheHand.Net.Bluetooth;
using InTheHand.Net;
using InTheHand.Net.Sockets;
using MsrLib;

namespace MsrLib.Bluetooth
{
	public sealed class BluetoothSppDeviceEnumerator : IMsrDeviceEnumerator
	{
		/// <summary>
		/// The address and device type pass straight to the inner enumerator, and the calls below
		/// reach it through its IMsrDeviceEnumerator interface.
		/// </summary>
		public BluetoothSppDeviceEnumerator (string bluetoothAddress, string deviceType)
		{
			_inner = new BluetoothGenericDeviceEnumerator (
				bluetoothAddress, BluetoothService.SerialPort, deviceType
			);
		}

		private readonly string _deviceType;
		private readonly BluetoothGenericDeviceEnumerator _inner;

		public void SetCallbackObject (IMsrDeviceEnumeratorCallbacks callbacks)
		{
			((IMsrDeviceEnumerator)_inner).SetCallbackObject(callbacks);
		}

		public void Start ()
		{
			((IMsrDeviceEnumerator)_inner).Start();
		}

		public EnumeratedDeviceCollection FindDevices (bool manuallyTriggered)
		{
			return ((IMsrDeviceEnumerator)_inner).FindDevices(manuallyTriggered);
		}

		public void Stop ()
		{
			((IMsrDeviceEnumerator)_inner).Stop();
		}

		/// <summary>
		/// Reads and writes the inner enumerator's setting directly.
		/// </summary>
		public bool AutoReconnect { get { return _inner.AutoReconnect; } set { _inner.AutoReconnect=(value); } }
	}
}
