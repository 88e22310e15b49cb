using System;
using LibUsbDotNet;
using LibUsbDotNet.Main;

namespace MsrLib {
    /// <summary>
    /// A USB device opened through libusb as a byte stream: bulk IN on endpoint 1 and OUT on
    /// endpoint 2, and its own read pump.
    /// </summary>
    internal class LibUsbStreamDevice : IGenericStreamDevice, IStreamPump {
        private UsbDevice _usbdev;
        private readonly UsbEndpointReader _reader;
        private readonly UsbEndpointWriter _writer;
        private bool _disconnected;

        public event EventHandler Disconnected;

        private LibUsbStreamDevice(UsbDevice usbdev) {
            _usbdev = usbdev;
            _reader = usbdev.OpenEndpointReader(ReadEndpointID.Ep01);
            _writer = usbdev.OpenEndpointWriter(WriteEndpointID.Ep02);
        }

        public static LibUsbStreamDevice Create(UsbDevice usbdev) {
            return new LibUsbStreamDevice(usbdev);
        }

        public string DevicePath {
            get { return _usbdev.UsbRegistryInfo != null ? _usbdev.UsbRegistryInfo.SymbolicName : _usbdev.DevicePath; }
        }

        public int PreferredReceiveBufferLength {
            get { return _reader.EndpointInfo.Descriptor.MaxPacketSize; }
        }

        /// <summary>
        /// Reads that return no data and no error are retried; an error reports the device gone
        /// and returns -1.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count) {
            int readCount;
            ErrorCode ec;
            do {
                ec = _reader.Read(buffer, offset, count, -1, out readCount);
            } while (ec == ErrorCode.None && readCount == 0);
            if (readCount > 0)
                return readCount;
            SetDisconnected();
            return -1;
        }

        public void Write(byte[] buffer, int offset, int count) {
            int writeCount;
            ErrorCode ec;
            lock (_writer)
                ec = _writer.Write(buffer, offset, count, -1, out writeCount);
            if (ec != ErrorCode.None || writeCount != count)
                throw new Exception("USB Error: " + ec.ToString());
        }

        public void Pump(LogShim logger, StreamDataProcessor processor) {
            StreamPump.Start(this, logger, processor);
        }

        private void SetDisconnected() {
            if (_disconnected) return;
            _disconnected = true;
            var h = Disconnected;
            if (h != null) h(this, EventArgs.Empty);
        }

        public void Dispose() {
            if (_usbdev != null) {
                SetDisconnected();
                _usbdev.Close();
                _usbdev = null;
            }
        }
    }
}
