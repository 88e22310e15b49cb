/*
 * Wraps a Win32 device handle, opened through Win32Api, as a Stream and adds DeviceIoControl calls
 * in sync and async forms. With access 0 (NoAccess) no FileStream is made. The handle then serves
 * IoControl only: CanRead, CanSeek and CanWrite report false, Flush does nothing, and the other
 * stream members that check for I/O throw NotSupportedException. Otherwise the stream members
 * forward to a FileStream on the same handle. Async IoControl runs the synchronous call through a
 * delegate's BeginInvoke and returns an AsyncResultWrapper, which is what the EndIoControl
 * overloads need to finish the call.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace USB.HID {
    //--------------------------------------------------------------------------
    // This class makes a FileStream operate like USB HID devices need to
    // be handled:
    // - it's a broken API that needs to be fixed up before code can use
    // it in the normal way
    //--------------------------------------------------------------------------
    internal class DeviceStream : Stream {
        /// <summary>
        /// Passing this as access skips the FileStream, leaving a stream usable only for IoControl.
        /// </summary>
        public const FileAccess NoAccess = (FileAccess)0;

        /// <summary>
        /// Taken from the async flag and passed with every DeviceIoControlNative call. It stays
        /// false when there is no FileStream.
        /// </summary>
        private bool _threadBound;
        private FileStream _stream;
        private SafeFileHandle _handle;
        private String _path;

        public String Path {
            get {
                return _path;
            }
        }

        public IntPtr Handle {
            get {
                CheckDisposed();
                // The raw handle, without SafeHandle reference counting. Throws
                // ObjectDisposedException once the handle is closed or invalid.
                return _handle.DangerousGetHandle();
            } //- get
        } //- Handle

        /// <summary>
        /// Returns false instead of throwing when Win32Api.TryOpenDevice can't open the path; ds is
        /// then null.
        /// </summary>
        public static bool TryCreateDeviceStream(string path, FileAccess access,
                                                 FileShare share, bool async, out DeviceStream ds) {
            ds = null;
            SafeFileHandle handle;
            if (!Win32Api.TryOpenDevice(path, access, share, async, out handle)) {
                return false;
            }
            ds = new DeviceStream(path, access, share, async, handle);
            return true;
        }

        public DeviceStream(String path, FileAccess access, FileShare share, bool async)
            : this(path, access, share, async,
                   Win32Api.OpenDevice(path, access, share, async)) {
        }

        private DeviceStream(String path, FileAccess access, FileShare share, bool async, SafeFileHandle handle) {
            _path = path;
            _handle = handle;

            if (access != (FileAccess)0) {
                _threadBound = async;
                // A buffer size of 1 turns off FileStream buffering, so each Read or Write reaches
                // the device at the size requested.
                _stream = new FileStream(_handle, access, 1, async);
            }
        }

        private bool HasIO {
            get { return _stream != null; }
        }

        public override bool CanRead {
            get { return HasIO && _stream.CanRead; }
        }

        public override bool CanSeek {
            get { return HasIO && _stream.CanSeek; }
        }

        public override bool CanWrite {
            get { return HasIO && _stream.CanWrite; }
        } //- CanWrite

        /// <summary>
        /// Without a FileStream, Flush does nothing instead of throwing.
        /// </summary>
        public override void Flush() {
            if (HasIO) _stream.Flush();
        }

        private void ThrowIfNoIO() {
            if (!HasIO) {
                throw new NotSupportedException("No I/O access");
            }
        }

        public override long Length {
            get { ThrowIfNoIO(); return _stream.Length; }
        }

        public override long Position {
            get {
                ThrowIfNoIO();
                return _stream.Position;
            }
            set {
                ThrowIfNoIO();
                _stream.Position = value;
            }
        }

        public override int Read(byte[] buffer, int offset, int count) {
            ThrowIfNoIO();
            return _stream.Read(buffer, offset, count);
        }

        public override long Seek(long offset, SeekOrigin origin) {
            ThrowIfNoIO();
            return _stream.Seek(offset, origin);
        }

        public override void SetLength(long value) {
            ThrowIfNoIO();
            _stream.SetLength(value);
        }

        public override void Write(byte[] buffer, int offset, int count) {
            ThrowIfNoIO();
            _stream.Write(buffer, offset, count);
        }

        //-----------------------------------------------------------------------------
        // Asynchronous methods
        //-----------------------------------------------------------------------------
        public override IAsyncResult BeginRead(byte[] buffer, int offset, int count,
                                               AsyncCallback callback, object state) {
            ThrowIfNoIO();
            return _stream.BeginRead(buffer, offset, count, callback, state);
        }

        public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count,
                                                AsyncCallback callback, object state) {
            ThrowIfNoIO();
            return _stream.BeginWrite(buffer, offset, count, callback, state);
        }

        public override int EndRead(IAsyncResult asyncResult) {
            return _stream.EndRead(asyncResult);
        }

        public override void EndWrite(IAsyncResult asyncResult) {
            _stream.EndWrite(asyncResult);
        }

        //- Asynchronous methods

        protected override void Dispose(bool disposing) {
            // The FileStream is closed first, then the handle. Disposing the SafeHandle again
            // after FileStream has closed it has no further effect, and it still releases the
            // handle when no FileStream exists.
            base.Dispose(disposing);
            if (disposing) {
                if (HasIO) _stream.Dispose();
                _handle.Dispose();
            }
	} //- Dispose

        //-----------------------------------------------------------------------------
        // Sync/ Async method bodies
        //-----------------------------------------------------------------------------
        public override int ReadByte() {
            ThrowIfNoIO();
            return _stream.ReadByte();
        } //- ReadByte

        public override void WriteByte(byte value) {
            ThrowIfNoIO();
            _stream.WriteByte(value);
        }

        private void CheckDisposed() {
            if (_handle.IsClosed || _handle.IsInvalid) {
                throw new ObjectDisposedException("DriverStream[" + Path + "]");
            }
        } //- CheckDispose

        protected delegate bool IoControlProc(int ioctl,
                           byte[] inBuffer, int inOffset, int inCount,
                           byte[] outBuffer, int outOffset, int outSize,
                           out int nTransferred, out int lastError);

        /// <summary>
        /// Reads the Win32 error right after the native call and returns it as an out value. The
        /// error then reaches the caller even when this runs on another thread through
        /// BeginIoControl.
        /// </summary>
        protected virtual bool IoControl(int ioctl,
                   byte[] inBuffer, int inOffset, int inCount,
                   byte[] outBuffer, int outOffset, int outSize,
                   out int nTransferred, out int lastError) {
            bool result = Win32Api.DeviceIoControlNative(Handle, ioctl,
                                                         inBuffer, inOffset, inCount,
                                                         outBuffer, outOffset, outSize,
                                                         out nTransferred, _threadBound);
            lastError = Marshal.GetLastWin32Error();
            return result;
        }

        /// <summary>
        /// The same call with the error code discarded; callers see only success and the byte
        /// count.
        /// </summary>
        public virtual bool IoControl(int ioctl,
            byte[] inBuffer, int inOffset, int inCount,
            byte[] outBuffer, int outOffset, int outSize,
            out int nTransferred) {
            int lastError;
            return IoControl(ioctl,
                             inBuffer, inOffset, inCount,
                             outBuffer, outOffset, outSize,
                             out nTransferred, out lastError);
        }

        /// <summary>
        /// A failed call becomes a Win32Exception carrying the captured error. Otherwise the
        /// transferred byte count is returned.
        /// </summary>
        public virtual int IoControl(int ioctl,
            byte[] inBuffer, int inOffset, int inCount,
            byte[] outBuffer, int outOffset, int outSize) {
            int transferred, lastError;
            bool result = IoControl(ioctl,
                                    inBuffer, inOffset, inCount,
                                    outBuffer, outOffset, outSize,
                                    out transferred, out lastError);
            if (!result) {
                throw new System.ComponentModel.Win32Exception(lastError);
            }
            return transferred;
        }

        /// <summary>
        /// Pairs the delegate that started an async IoControl with the delegate's own IAsyncResult.
        /// The IAsyncResult members forward to that inner result, and EndIoControl uses Obj and
        /// ObjAsyncResult to call EndInvoke.
        /// </summary>
        protected class AsyncResultWrapper<T> : IAsyncResult {
            readonly T obj;
            readonly IAsyncResult iar;

            public AsyncResultWrapper(T obj, IAsyncResult iar) {
                this.obj = obj;
                this.iar = iar;
            }

            public T Obj {
                get { return obj; }
            }

            public IAsyncResult ObjAsyncResult {
                get { return iar; }
            }

            public object AsyncState {
                get { return iar.AsyncState; }
            }

            public System.Threading.WaitHandle AsyncWaitHandle {
                get { return iar.AsyncWaitHandle; }
            }

            public bool CompletedSynchronously {
                get { return iar.CompletedSynchronously; }
            }

            public bool IsCompleted {
                get { return iar.IsCompleted; }
            }
        } //- AsyncResultWrapper

        public virtual IAsyncResult BeginIoControl(int ioctl,
            byte[] inBuffer, int inOffset, int inCount,
            byte[] outBuffer, int outOffset, int outSize,
            AsyncCallback callback, object state) {
            // Placeholder for the out arguments BeginInvoke needs; the real values come back
            // through EndInvoke.
            int dummy1;

            IoControlProc ioProc = this.IoControl;
            // BeginInvoke runs the protected IoControl on another thread. If there is a user
            // callback, it gets a fresh wrapper around the delegate's result, not the raw one, so
            // it can pass that wrapper to EndIoControl just as the caller can pass the returned
            // one.
            IAsyncResult iar = ioProc.BeginInvoke(ioctl,
                                                  inBuffer, inOffset, inCount,
                                                  outBuffer, outOffset, outSize,
                                                  out dummy1, out dummy1,
                                                  callback == null ? null : (AsyncCallback)(ar => callback(new AsyncResultWrapper<IoControlProc>(ioProc, ar))),
                                                  state);
            return new AsyncResultWrapper<IoControlProc>(ioProc, iar);
        } //- BeginIoControl

        public virtual int EndIoControl(IAsyncResult result) {
            if (result == null) {
                throw new ArgumentNullException("result");
            }
            int transferred;
            int lastError;

            // The cast throws InvalidCastException for any IAsyncResult that BeginIoControl did
            // not create.
            AsyncResultWrapper<IoControlProc> wrap = (AsyncResultWrapper<IoControlProc>)result;
            // EndInvoke waits for the call to finish and yields the byte count and the error
            // captured on the worker thread.
            bool bResult = wrap.Obj.EndInvoke(out transferred, out lastError,
                                              wrap.ObjAsyncResult);
            if (!bResult) {
                throw new System.ComponentModel.Win32Exception(lastError);
            }
            return transferred;
        }

        public virtual bool EndIoControl(out int nBytesTransferred, IAsyncResult result) {
            if (result == null) {
                throw new ArgumentNullException("result");
            }
            bool bResult;
            int lastError;

            AsyncResultWrapper<IoControlProc> wrap = (AsyncResultWrapper<IoControlProc>)result;
            bResult = wrap.Obj.EndInvoke(out nBytesTransferred, out lastError,
                                         wrap.ObjAsyncResult);
            if (!bResult) {
                // Instead of throwing, the worker's error code is stored through
                // Win32Api.SetLastError on the calling thread, and false is returned.
                Win32Api.SetLastError(lastError);
            }
            return bResult;
        }
    }

} //- USB.HID
