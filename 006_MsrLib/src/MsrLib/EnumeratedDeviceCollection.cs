/*
 * Wraps an array of enumerated devices so callers can walk it with foreach and dispose it as one
 * unit.
 */
using System;
using System.Collections.Generic;

namespace MsrLib {
	public class EnumeratedDeviceCollection : IEnumerable<EnumeratedDevice>, IDisposable {
		protected EnumeratedDevice[] _devices;

		public EnumeratedDeviceCollection() {
		}

		public EnumeratedDeviceCollection(EnumeratedDevice[] devices) {
			_devices = devices;
		}

		public virtual IEnumerator<EnumeratedDevice> GetEnumerator() {
			if (_devices == null) {
				// A collection built without an array gets an empty one here, so enumeration
				// yields nothing instead of failing.
				_devices = new EnumeratedDevice[0];
			}
			return ((IEnumerable<EnumeratedDevice>)_devices).GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
			return GetEnumerator();
		}

		public virtual void Dispose() {
			MsrLibUtil.DisposeArray(_devices);
		}
	}

}
