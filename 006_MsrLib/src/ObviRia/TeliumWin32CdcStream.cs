/*
 * Exposes a USB device opened through LibUsbDotNet as a TeliumStreamBase: reads come from endpoint
 * 1 and writes go to endpoint 2. Read reports removal through OnDeviceRemoved whenever no data
 * arrives. Dispose marks the stream disposed so a read interrupted by closing ends without an
 * exception.
 */
using System;
using LibUsbDotNet;
using MsrLib;
using LibUsbDotNet.Main;

namespace ObviRia
{
    class TeliumWin32CdcStream : TeliumStreamBase
    {
        UsbDevice usbdev;
        UsbEndpointReader reader;
        UsbEndpointWriter writer;
        bool _disposed;
        int _readBufferSize;

        /// <summary>
        /// When the device implements IUsbDevice, configuration 1 is selected and interface 1
        /// claimed before the endpoints are opened. The read buffer size is the read endpoint's
        /// maximum packet size.
        /// </summary>
        public TeliumWin32CdcStream(UsbDevice usbdev)
        {
            this.usbdev = usbdev;
            IUsbDevice uDev;
            if ((uDev = usbdev as IUsbDevice) != null)
            {
                // Select config #1
                uDev.SetConfiguration(1);

                // Claim interface #1.
                uDev.ClaimInterface(1);
            }
            reader = usbdev.OpenEndpointReader(ReadEndpointID.Ep01);
            _readBufferSize = reader.EndpointInfo.Descriptor.MaxPacketSize;
            writer = usbdev.OpenEndpointWriter(WriteEndpointID.Ep02);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
            {
                // Set before Close, so a read that fails with ObjectDisposedException is taken as
                // a clean end rather than rethrown.
                _disposed = true;
                usbdev.Close();
            }
        }

        /// <summary>
        /// Empty: removal is signalled from Read instead.
        /// </summary>
        protected override void HookRemovedEvent()
        {
        }

        protected override void UnhookRemovedEvent()
        {
        }

        /// <summary>
        /// RbaCommManager sizes its receive buffer from this value.
        /// </summary>
        public override int PreferredReceiveBufferLength
        {
            get { return _readBufferSize; }
        }

        public override string DevicePath
        {
            get
            {
                if (usbdev.UsbRegistryInfo != null)
                    return usbdev.UsbRegistryInfo.SymbolicName;
                return usbdev.DevicePath;
            }
        }

        public override void Flush()
        {
            reader.Flush();
            writer.Flush();
        }

        /// <summary>
        /// Repeats reads that succeed with zero bytes, returning only on data or an error code.
        /// After disposal, an ObjectDisposedException becomes zero bytes with no error.
        /// </summary>
        ErrorCode smart_Read(byte[] buffer, int offset, int count, out int readCount)
        {
            ErrorCode ec;

            try
            {
                do
                {
                    ec = reader.Read(buffer, offset, count, -1, out readCount);
                } while (ec == ErrorCode.None && readCount == 0);
            }
            catch (ObjectDisposedException)
            {
                if (_disposed)
                {
                    readCount = 0;
                    return ErrorCode.None;
                }

                throw;
            }

            return ec;
        }

        /// <summary>
        /// Returns the byte count when data arrives. Otherwise it raises device removal, then
        /// returns 0 after a clean end or -1 on a USB error. RbaCommManager.ReadMessage treats
        /// either as end of stream and returns null.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            int readCount;
            ErrorCode ec = smart_Read(buffer, offset, count, out readCount);
            if (readCount > 0)
                return readCount;

            OnDeviceRemoved(EventArgs.Empty);

            if (ec == ErrorCode.None)
                return readCount;

            return -1;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            int writeCount;
            ErrorCode ec;
            // Locking the writer keeps frames from concurrent callers from interleaving on the
            // endpoint.
            lock (writer)
            {
                ec = writer.Write(buffer, offset, count, -1, out writeCount);
            }
            // Any error code, or writing fewer bytes than asked, throws with the details in the
            // message.
            if (ec != ErrorCode.None)
                throw new Exception("USB Error: " + ec.ToString());
            if (writeCount != count)
                throw new Exception(string.Format("USB Error: Tried to write {0}, wrote {1} instead", count, writeCount));
        }
    }
}
