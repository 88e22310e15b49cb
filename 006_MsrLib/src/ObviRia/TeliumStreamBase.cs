/*
 * Defines a stream-like device surface whose DeviceRemoved event hooks the concrete device's
 * disconnect notification lazily. The first subscriber triggers HookRemovedEvent and removing the
 * last one triggers UnhookRemovedEvent, both under a lock on the instance. Subclasses raise the
 * event through OnDeviceRemoved, and Dispose unhooks before running the virtual Dispose(bool).
 */
using System;

namespace ObviRia {
	internal abstract class TeliumStreamBase: IDisposable {
		#region Public Interface

		public virtual event EventHandler DeviceRemoved {
			add {
				lock (this) {
					deviceRemovedHandlers += value;
					if (!deviceRemovedHooked) {
						HookRemovedEvent();
						deviceRemovedHooked = true;
					}
				}
			}
			remove {
				lock (this) {
					deviceRemovedHandlers -= value;
					// This runs whenever the list ends up empty, even if the instance was never
					// hooked.
					if (deviceRemovedHandlers == null) {
						UnhookRemovedEvent();
						deviceRemovedHooked = false;
					}
				}
			}
		}

		public void Dispose() {
			UnhookRemovedEvent();
			Dispose(true);
		}

		public abstract int PreferredReceiveBufferLength { get; }


		public abstract string DevicePath { get; }
		public abstract void Flush();
		public abstract int Read(byte[] buffer, int offset, int count);
		public abstract void Write(byte[] buffer, int offset, int count);

		public virtual IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state) {
			throw new NotSupportedException();
		}
		public virtual int EndRead(IAsyncResult asyncResult) {
			throw new NotSupportedException();
		}

		public void Close() {
			Dispose();
		}
		#endregion Public Interface

		#region Internal design
		protected virtual void OnDeviceRemoved(EventArgs e) {
			// The local copy keeps a concurrent unsubscribe from nulling the delegate between the
			// check and the call.
			EventHandler handler = deviceRemovedHandlers;
			if (handler != null)
				handler(this, e);
		}
		/// <summary>
		/// This overload has the EventHandler signature, so it can be attached directly to a device
		/// event.
		/// </summary>
		protected virtual void OnDeviceRemoved(object ignored, EventArgs e) {
			OnDeviceRemoved(e);
		}
		protected virtual void Dispose(bool disposing) {
		}

		#region Handling disconnects
		protected abstract void HookRemovedEvent();
		protected abstract void UnhookRemovedEvent();

		bool deviceRemovedHooked;
		EventHandler deviceRemovedHandlers;
		#endregion Handling disconnects
		#endregion Internal design
	}
}
