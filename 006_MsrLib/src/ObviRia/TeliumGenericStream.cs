/*
 * Wraps an IGenericStreamDevice as a TeliumStreamBase stream by passing reads and writes straight
 * to the device. A read that returns zero or less, or any exception from a read or write, is
 * reported through OnDeviceRemoved. The two hook overrides attach and detach that same handler on
 * the device's Disconnected event. The device path is captured once at construction and never
 * re-read.
 */
using System;
using MsrLib;
using MsrLib.Logging;

namespace ObviRia
{
    class TeliumGenericStream : TeliumStreamBase
    {
        private IGenericStreamDevice dev;

        protected override void HookRemovedEvent()
        {
            dev.Disconnected += this.OnDeviceRemoved;
        }

        protected override void UnhookRemovedEvent()
        {
            dev.Disconnected -= this.OnDeviceRemoved;
        }

        private readonly string _devicePath;

        /// <summary>
        /// Both arguments must be non-null. The path is kept apart from the device, so it may
        /// differ from gsd.DevicePath.
        /// </summary>
        public TeliumGenericStream(IGenericStreamDevice gsd, string devicePath)
        {
            if (gsd == null)
                throw new ArgumentNullException("gsd");
            if (devicePath == null)
                throw new ArgumentNullException("devicePath");

            this._devicePath = devicePath;
            this.dev = gsd;
        }

        public TeliumGenericStream(IGenericStreamDevice gsd)
            : this(gsd, gsd.DevicePath)
        { }

        public override string DevicePath
        {
            get 
            {
                return this._devicePath;
            }
        }

        public IGenericStreamDevice UnderlyingDevice
        {
            get
            {
                return this.dev;
            }
        }

        public override int PreferredReceiveBufferLength
        {
            get
            {
                return this.dev.PreferredReceiveBufferLength;
            }
        }

        /// <summary>
        /// The device is disposed only on the disposing path, so this stream owns it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.dev.Dispose();
            }
        }

        /// <summary>
        /// Writes go straight to the device, so there is no buffer here to flush.
        /// </summary>
        public override void Flush()
        { }

        public override int Read(byte[] buffer, int offset, int count)
        {
            try
            {
                int n = dev.Read(buffer, offset, count);
                // A non-positive count is treated as the device going away, but it is still
                // returned to the caller.
                if (n <= 0)
                {
                    OnDeviceRemoved(EventArgs.Empty);
                }
                return n;
            }
            catch
            {
                // Any failure is reported as removal first, then rethrown unchanged.
                OnDeviceRemoved(EventArgs.Empty);
                throw;
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            try
            {
                dev.Write(buffer, offset, count);
            }
            catch
            {
                // Same rule as Read: the removal notice is raised before the exception propagates.
                OnDeviceRemoved(EventArgs.Empty);
                throw;
            }
        }
    }
}
