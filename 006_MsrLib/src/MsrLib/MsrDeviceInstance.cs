using System;
using System.Collections;
using System.Collections.Generic;
using MsrLib.Logging;

namespace MsrLib
{
	/// <summary>
	/// The caller's handle on an attached device: it forwards to the lane's driver until the lane
	/// detaches it, then every call throws MsrDeviceDisconnectedException.
	/// </summary>
	internal sealed class MsrDeviceInstance : IMsrDeviceInstanceInternal
	{
		private readonly MsrDeviceLane _lane;
		private readonly IMsrDeviceDriver _driver;
		private readonly MsrDeviceProperties _properties;
		private readonly Hashtable _userData = new Hashtable();
		private readonly List<EventHandler> _afterDisconnect = new List<EventHandler>();
		private bool _disconnected;

		public MsrDeviceInstance(MsrDeviceLane lane, IMsrDeviceDriver driver, MsrDeviceProperties properties)
		{
			_lane = lane;
			_driver = driver;
			_properties = properties;
			_driver.AsyncEvent += Driver_AsyncEvent;
		}

		internal IMsrDeviceDriver Driver
		{
			get { return _driver; }
		}

		public MsrDeviceLane Lane
		{
			get { return _lane; }
		}

		[Obsolete]
		public MsrDeviceIdentity Identity
		{
			get { return new MsrDeviceIdentity(_properties); }
		}

		public MsrDeviceProperties Properties
		{
			get { return _properties; }
		}

		public event EventHandler<MsrEventArgs> AsyncEvent;

		private void Driver_AsyncEvent(object sender, MsrEventArgs e)
		{
			EventHandler<MsrEventArgs> h = AsyncEvent;
			if (h != null)
				h(this, e);
		}

		public bool Disconnected
		{
			get { return _disconnected; }
		}

		/// <summary>
		/// The callback runs once the device is detached, at once if it already is.
		/// </summary>
		public void AfterDisconnect(EventHandler callback)
		{
			lock (_afterDisconnect)
			{
				if (!_disconnected)
				{
					_afterDisconnect.Add(callback);
					return;
				}
			}
			callback(this, EventArgs.Empty);
		}

		/// <summary>
		/// Called by the lane when the device goes away.
		/// </summary>
		internal void SetDisconnected()
		{
			EventHandler[] callbacks;
			lock (_afterDisconnect)
			{
				_disconnected = true;
				callbacks = _afterDisconnect.ToArray();
				_afterDisconnect.Clear();
			}
			_driver.AsyncEvent -= Driver_AsyncEvent;
			foreach (EventHandler cb in callbacks)
				cb(this, EventArgs.Empty);
		}

		private IMsrDeviceDriver CheckedDriver
		{
			get
			{
				if (_disconnected)
					throw new MsrDeviceDisconnectedException();
				return _driver;
			}
		}

		public bool KeysRequired
		{
			get { return CheckedDriver.KeysNeeded; }
		}

		/// <summary>
		/// Bits 16-21 of the code name the object: host support codes go to the driver's host
		/// support, all others to the driver.
		/// </summary>
		public object Ioctl(int code, object arg)
		{
			IMsrDeviceDriver driver = CheckedDriver;
			if ((IoctlObjectType)((code >> 16) & 0x3F) == IoctlObjectType.HostSupport && driver.HostSupport != null)
				return driver.HostSupport.Ioctl(code, arg);
			return driver.Ioctl(code, arg);
		}

		public MsrDeviceFeatureStatus IsFeatureSupported(MsrDeviceFeature feature)
		{
			return CheckedDriver.IsFeatureSupported(feature);
		}

		public MsrDeviceAttribute[] GetDeviceAttributes(IFormatProvider formatProvider)
		{
			return CheckedDriver.GetDeviceAttributes(formatProvider);
		}

		public IMsrPaymentOperation OpenPaymentOperation(PaymentOptions paymentData)
		{
			return CheckedDriver.OpenPaymentOperation(paymentData);
		}

		public IMsrKeyExchangeOperation OpenKeyExchangeOperation()
		{
			return CheckedDriver.OpenKeyExchangeOperation();
		}

		public IMsrSigCapOperation OpenSigCapOperation(SigCapOptions options)
		{
			return CheckedDriver.OpenSigCapOperation(options);
		}

		public IMsrCardReadOperation OpenCardReadOperation(CardReadOptions options)
		{
			return CheckedDriver.OpenCardReadOperation(options);
		}

		public IMsrUserInputOperation OpenUserInputOperation(UserInputOptions options)
		{
			return CheckedDriver.OpenUserInputOperation(options);
		}

		public void Reboot()
		{
			CheckedDriver.Reboot();
		}

		public IDictionary UserData
		{
			get { return _userData; }
		}

		public IMsrLogger Logger
		{
			get { return _driver.LogTarget; }
			set { _driver.LogTarget = value; }
		}

		public IMsrLogger GetLogger()
		{
			return Logger ?? _lane.GetLogger();
		}
	}
}
