/*
 * Adapts a SocketDevice to the TeliumStreamBase contract and passes reads and writes straight
 * through. A read that returns zero or less, or that throws, raises DeviceRemoved before returning
 * or rethrowing; the device's own Disconnected event feeds the same handler while anyone is
 * subscribed.
 */
using System;
using MsrLib;

namespace ObviRia {
	internal class TeliumNetworkStream: TeliumStreamBase {
		protected override void HookRemovedEvent() {
			dev.Disconnected += OnDeviceRemoved;
		}
		protected override void UnhookRemovedEvent() {
			dev.Disconnected -= OnDeviceRemoved;
		}
		public TeliumNetworkStream(SocketDevice dev) {
			this.dev = dev;
		}


		public override string DevicePath {
			get { return dev.DevicePath; }
		}
		public SocketDevice UnderlyingDevice {
			get { return dev; }
		}


		public override int PreferredReceiveBufferLength {
			get { return 0x240; }
		}

		protected override void Dispose(bool disposing) {
			if (disposing) {
				dev.Dispose();
			}
		}

		public override void Flush() {
		}

		public override int Read(byte[] buffer, int offset, int count) {
			try {
				// A count of zero or less is taken to mean the peer has gone, but it is still
				// returned to the caller.
				int len = dev.Read(buffer, offset, count);
				if (len <= 0)
					OnDeviceRemoved(EventArgs.Empty);
				return len;
			} catch {
				OnDeviceRemoved(EventArgs.Empty);
				throw;
			}
		}

		public override void Write(byte[] buffer, int offset, int count) {
			try {
				dev.Write(buffer, offset, count);
			} catch {
				throw;
			}
		}
		SocketDevice dev;
	}
}
