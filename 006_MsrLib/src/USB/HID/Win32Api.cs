/*
 * Wraps Win32 file and device I/O for HID devices: it opens device paths with CreateFile and runs
 * reads, writes and IOCTLs on handles that may be opened for overlapped I/O. Each transfer pins
 * its buffers and issues the call with a NativeOverlapped. When the call reports ERROR_IO_PENDING,
 * it blocks on GetOverlappedResult, so callers see a synchronous result. IOCTLs on handles bound
 * to a completion port instead pack the overlapped with a callback that fills in a result object,
 * and the calling thread waits on an event.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using System.Threading;
using System.IO;
using System.ComponentModel;
using MsrLib;


namespace USB.HID
{
	#region PInvoke declarations

	internal static class Win32Api
	{
		#region Constants

		private const Int16 FILE_ATTRIBUTE_NORMAL = 128;
		private const Int16 INVALID_HANDLE_VALUE = -1;

		/// <summary>
		/// Access bits that TryOpenDevice sets from the FileAccess Read and Write flags.
		/// </summary>
		internal const UInt32 GENERIC_READ = 0x80000000;
		internal const UInt32 GENERIC_WRITE = 0x40000000;

		/// <summary>
		/// These three bits equal FileShare Read, Write and Delete, which is why TryOpenDevice
		/// masks the share argument with 7; for example, FileShare.ReadWrite (3) passes through as
		/// 3.
		/// </summary>
		private const UInt32 FILE_SHARE_READ = 0x00000001;
		private const UInt32 FILE_SHARE_WRITE = 0x00000002;
		private const UInt32 FILE_SHARE_DELETE = 0x00000004;

		private const UInt32 OPEN_EXISTING = 3;

		/// <summary>
		/// With this flag, ReadFile, WriteFile and DeviceIoControl may return false with
		/// ERROR_IO_PENDING, which the wrappers below treat as still in progress rather than
		/// failed.
		/// </summary>
		private const UInt32 FILE_FLAG_OVERLAPPED = 0x40000000;

		private const int ERROR_IO_PENDING = 997;

		#endregion //Constants

		#region Imported methods

		// SetLastError signals compiler to NOT clear Windows error flag when marshalling result
		[DllImport("user32", SetLastError = true)]
		public static extern void SetLastError(Int32 error);

		[DllImport("kernel32", SetLastError = true)]
		public static extern bool CloseHandle(IntPtr hObject);

		//This API call opens a device so that the other API calls may access it.
		[DllImport("kernel32", SetLastError = true, CharSet = CharSet.Auto)]
		private static extern IntPtr CreateFile(String lpFileName,
			UInt32 dwDesiredAccess, UInt32 dwShareMode,
			IntPtr lpSecurityAttributes,
			UInt32 dwCreationDisposition, UInt32 dwFlagsAndAttributes,
			IntPtr hTemplateFile);

		/// <summary>
		/// Permits arbitrary communication with USB driver
		/// Buffer layouts and function of control messages are documented in Windows HID API
		/// </summary>
		[DllImport("kernel32", SetLastError = true, CharSet = CharSet.Auto)]
		private static extern unsafe bool DeviceIoControl(
			IntPtr hDevice,
			UInt32 dwIoControlCode,
			[In] byte* inBuffer,
			Int32 nInBufferSize,
			[Out] byte* outBuffer,
			Int32 nOutBufferSize,
			out Int32 pBytesReturned,
			[In, Out] ref NativeOverlapped lpOverlapped
			);

		[DllImport("kernel32", SetLastError = true, CharSet = CharSet.Auto)]
		private unsafe static extern bool DeviceIoControl(
			IntPtr hDevice, UInt32 dwIoControlCode,
			[In] byte* inBuffer,
			Int32 nInBufferSize,
			[Out] byte* outBuffer,
			Int32 nOutBufferSize, out Int32 pBytesReturned, NativeOverlapped* lpOverlapped
			);

		//Use this call if you need to read input reports sent by the HID.
		[DllImport("kernel32", SetLastError = true, CharSet = CharSet.Auto)]
		public unsafe static extern bool ReadFile(IntPtr hFile, [Out] byte* buffer, Int32 numberOfBytesToRead, out Int32 numberOfBytesRead, [In, Out] ref NativeOverlapped lpOverlapped);

		//Use this call if you need to send output reports to the HID.
		[DllImport("kernel32", SetLastError = true, CharSet = CharSet.Auto)]
		private unsafe static extern bool WriteFile(IntPtr hFile, byte *lpBuffer, int nNumberOfBytesToWrite, out Int32 lpNumberOfBytesWritten, [In, Out] ref NativeOverlapped lpOverlapped);

		/// <summary>
		/// Both overloads are called with bWait true, so they block until the pending operation
		/// finishes and then report its byte count.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true)]
		extern static bool GetOverlappedResult(IntPtr hFile, [In] ref NativeOverlapped lpOverlapped, out int lpNumberOfBytesTransferred, bool bWait);

		[DllImport("kernel32.dll", SetLastError = true)]
		extern static unsafe bool GetOverlappedResult(IntPtr hFile, NativeOverlapped *lpOverlapped, out int lpNumberOfBytesTransferred, bool bWait);

		#endregion

		/// <summary>
		/// Must run directly after the failing call, before anything else can overwrite the
		/// thread's last Win32 error.
		/// </summary>
		public static Exception GetExceptionForLastError()
		{
			return Marshal.GetExceptionForHR(Marshal.GetHRForLastWin32Error());
		}

		public static SafeFileHandle OpenDevice(string path, uint accessMode, bool overlapped)
		{
			uint flags = 0;
			if (overlapped)
				flags |= FILE_FLAG_OVERLAPPED;
			
			// Share mode 3 is read plus write, and disposition 3 opens only an existing device;
			// flags carry FILE_FLAG_OVERLAPPED when overlapped is requested.
			IntPtr h = Win32Api.CreateFile(path, accessMode,
				3 /*FileShare.ReadWrite*/, IntPtr.Zero, 3 /* OpenMode.OPEN_EXISTING*/, flags, IntPtr.Zero);

			if ((h == IntPtr.Zero) || (h == (IntPtr)(-1)))
				throw Marshal.GetExceptionForHR(Marshal.GetHRForLastWin32Error());

			return new SafeFileHandle(h, true);
		}

		public static bool TryOpenDevice(string path, FileAccess access, FileShare share, bool overlapped, out SafeFileHandle sfh)
		{
			uint f_access = 0;
			uint f_share = 0;
			uint f_flags = 0;

			if ((access & FileAccess.Read) != 0)
				f_access |= GENERIC_READ;
			if ((access & FileAccess.Write) != 0)
				f_access |= GENERIC_WRITE;

			if ((share & FileShare.Inheritable) != 0)
			{
				share &= ~FileShare.Inheritable;
				throw new NotImplementedException("Inheritable handles are not implemented");
			}

			f_share = (uint)(share) & 7;
			if (overlapped)
				f_flags |= Win32Api.FILE_FLAG_OVERLAPPED;

			IntPtr h = Win32Api.CreateFile(path, f_access, f_share, IntPtr.Zero, OPEN_EXISTING, f_flags, IntPtr.Zero);
			// The handle is wrapped even on failure, so sfh is always set and owns the native
			// handle; SafeFileHandle treats 0 and -1 as invalid, and that decides the return
			// value.
			sfh = new SafeFileHandle(h, true);
			return !sfh.IsInvalid;
		}

		public static SafeFileHandle OpenDevice(string path, FileAccess access, FileShare share, bool overlapped)
		{
			SafeFileHandle sfh;
			if (TryOpenDevice(path, access, share, overlapped, out sfh))
				return sfh;
			// The parameterless Win32Exception reads the last Win32 error, so it must follow the
			// failed CreateFile with no other P/Invoke in between.
			throw new Win32Exception();
		}

		public unsafe static bool ReadFileNative(IntPtr hFile, [MarshalAs(UnmanagedType.LPArray)] [Out] byte[] buffer, int offset, int count, out int nread)
		{
			// Bounds check: with a 64-byte buffer, offset 10 and count 60, 64 - 10 = 54 < 60, so
			// the read is refused.
			if (buffer.Length - offset < count)
				throw new IndexOutOfRangeException();

			int nerr = 0;
			using (ManualResetEvent readySignal = new ManualResetEvent(false))
			{
				NativeOverlapped overlapped = new NativeOverlapped();
				// The event lets GetOverlappedResult wait on this call alone; it is disposed only
				// after that wait has returned.
				overlapped.EventHandle = readySignal.SafeWaitHandle.DangerousGetHandle();
				fixed (byte* ptr = buffer)
				{
					// The buffer stays pinned and the NativeOverlapped stays in this frame until
					// the wait below finishes, because the driver writes into both while the read
					// is pending.
					bool success = ReadFile(hFile, ptr + offset, count, out nread, ref overlapped);
					if (success)
						return true;
					nerr = Marshal.GetLastWin32Error();
					if (nerr != ERROR_IO_PENDING)
						return false;
					success = GetOverlappedResult(hFile, ref overlapped, out nread, true);
					return success;
				}
			}
		}

		public unsafe static bool WriteFileNative(IntPtr hFile, byte[] buffer, int offset, int count, out int nwritten, out int error)
		{
			if (buffer.Length - offset < count)
				throw new IndexOutOfRangeException();

			error = 0;
			using (ManualResetEvent readySignal = new ManualResetEvent(false))
			{
				NativeOverlapped overlapped = new NativeOverlapped();
				overlapped.EventHandle = readySignal.SafeWaitHandle.DangerousGetHandle();
				fixed (byte* ptr = buffer)
				{
					bool success = WriteFile(hFile, ptr + offset, count, out nwritten, ref overlapped);
					if (success)
						return true;
					// error stays 0 on a synchronous success; on the pending path it keeps 997
					// even when GetOverlappedResult later succeeds and true is returned.
					error = Marshal.GetLastWin32Error();
					if (error != ERROR_IO_PENDING)
						return false;
					success = GetOverlappedResult(hFile, ref overlapped, out nwritten, true);
					return success;
				}
			}
		}

		// A handle bound to an I/O completion port needs an overlapped structure
		// packed with a completion callback; other handles use a plain event.
        public static bool DeviceIoControlNative(IntPtr device, Int32 ioctl,
            [MarshalAs(UnmanagedType.LPArray)] [In] byte[] inBuffer, Int32 inOffset,
            Int32 inCount, [MarshalAs(UnmanagedType.LPArray)] [Out] byte[] outBuffer,
            Int32 outOffset, Int32 outSize, out Int32 nTransferred, bool boundHandle)
        {
			if (boundHandle)
				return DeviceIoControl_IoCompletionPort(device, ioctl, inBuffer, inOffset, inCount, outBuffer, outOffset, outSize, out nTransferred);
			else
				return DeviceIoControl_Simple(device, ioctl, inBuffer, inOffset, inCount, outBuffer, outOffset, outSize, out nTransferred);
		}

        private unsafe static bool DeviceIoControl_Simple(IntPtr device, int ioctl,
            [MarshalAs(UnmanagedType.LPArray)] [In] byte[] inBuffer, int inOffset, int inCount,
            [MarshalAs(UnmanagedType.LPArray)] [Out] byte[] outBuffer, int outOffset, int outSize, out int nTransferred)
        {
            // A null buffer is allowed only with zero offset and count; fixed over a null array
            // yields a null pointer, so the native call receives no buffer.
            if (inBuffer == null)
            {
                if (inOffset > 0 || inCount > 0)
                    throw new ArgumentException("inBuffer is null but inOffset or inCount is nonzero");
            }
            else if (inBuffer.Length - inOffset < inCount)
                throw new IndexOutOfRangeException();
            if (outBuffer == null)
            {
                if (outOffset > 0 || outSize > 0)
                    throw new ArgumentException("outBuffer is null but outOffset or outCount is nonzero");
            }
            else if (outBuffer.Length - outOffset < outSize)
				throw new IndexOutOfRangeException();


            using (ManualResetEvent readySignal = new ManualResetEvent(false))
            {
                NativeOverlapped[] pOVERLAPPED = new NativeOverlapped[1];
                NativeOverlapped overlapped = new NativeOverlapped();
                overlapped.EventHandle = readySignal.SafeWaitHandle.DangerousGetHandle();
                pOVERLAPPED[0] = overlapped;
                // The overlapped lives in a one-element array pinned by a GCHandle so its address
                // cannot move while the operation is pending; the handle is freed in finally on
                // every path.
                GCHandle pinnedOverlapped = GCHandle.Alloc(pOVERLAPPED, GCHandleType.Pinned);
                try
                {
                    fixed (byte* pInBuffer = inBuffer)
                    fixed (byte* pOutBuffer = outBuffer)
                    {
                        bool success = DeviceIoControl(device, (uint)ioctl,
                            pInBuffer + inOffset, inCount,
                            pOutBuffer + outOffset, outSize,
                            out nTransferred, ref pOVERLAPPED[0]);
                        if (success)
                            return true;
                        int nerr = Marshal.GetLastWin32Error();
                        if (nerr != ERROR_IO_PENDING)
                            return false;
                        // Uses the pinned array element that was passed to DeviceIoControl; the
                        // driver never sees the local overlapped copy.
                        success = GetOverlappedResult(device, ref pOVERLAPPED[0], out nTransferred, true);
                        return success;
                    }
                }
                finally
                {
                    pinnedOverlapped.Free();
                }
            }
        }

		private unsafe static bool DeviceIoControl_IoCompletionPort(IntPtr device, int ioctl,
			[MarshalAs(UnmanagedType.LPArray)] [In] byte[] inBuffer, int inOffset, int inCount,
			[MarshalAs(UnmanagedType.LPArray)] [Out] byte[] outBuffer, int outOffset, int outSize, out int nTransferred)
		{
			if (inBuffer == null)
			{
				if (inOffset > 0 || inCount > 0)
					throw new ArgumentException("inBuffer is null but inOffset or inCount is nonzero");
			}
			else if (inBuffer.Length - inOffset < inCount)
				throw new IndexOutOfRangeException();
			if (outBuffer == null)
			{
				if (outOffset > 0 || outSize > 0)
					throw new ArgumentException("outBuffer is null but outOffset or outCount is nonzero");
			}
			else if (outBuffer.Length - outOffset < outSize)
				throw new IndexOutOfRangeException();


            using (ManualResetEvent readySignal = new ManualResetEvent(false))
			{
				NativeOverlapped* pOVERLAPPED = null;
				try
				{
					// iorr carries readySignal as its wait handle and receives the error code and
					// byte count from the completion callback.
					DeviceIoControlAsyncResult iorr = new DeviceIoControlAsyncResult(readySignal);
					// No event handle is given, because completion is reported through the port,
					// which runs the packed callback.
					Overlapped ovl = new Overlapped(0, 0, (IntPtr)0, iorr);
					// Pack pins the overlapped and ties it to the shared callback; the pointer
					// must be released with Overlapped.Free, which the finally block does.
					pOVERLAPPED = ovl.Pack(_DeviceIoControl_IoCompletionCallback, null);

					fixed (byte* pInBuffer = inBuffer)
					fixed (byte* pOutBuffer = outBuffer)
					{
						bool success = DeviceIoControl(device, (uint)ioctl, 
                            pInBuffer + inOffset, inCount, 
                            pOutBuffer + outOffset, outSize, 
							out nTransferred, pOVERLAPPED);
						if (success)
						{
							// Even on immediate success the method waits for the callback, then
							// takes the byte count the callback stored instead of the one
							// DeviceIoControl returned.
							readySignal.WaitOne();
							nTransferred = iorr.Result.BytesTransferred;
							return true;
						}
						int nerr = Marshal.GetLastWin32Error();
						if (nerr != ERROR_IO_PENDING)
							return false;
						// Waits for the callback before GetOverlappedResult, so the overlapped is
						// freed only after its completion has been delivered.
						readySignal.WaitOne();
						success = GetOverlappedResult(device, pOVERLAPPED, out nTransferred, true);
						return success;
					}
				}
				finally
				{
					// If DeviceIoControl failed with an error other than pending, no wait happens
					// and the packed overlapped is freed at once.
					if (pOVERLAPPED != null)
						Overlapped.Free(pOVERLAPPED);
				}
			}
		}

        /// <summary>
        /// A single static delegate instance is reused by every Pack call and stays reachable for
        /// the life of the type.
        /// </summary>
        static readonly unsafe IOCompletionCallback _DeviceIoControl_IoCompletionCallback = DeviceIoControl_IoCompletionCallback;
		private unsafe static void DeviceIoControl_IoCompletionCallback(uint errorCode, uint numBytes, NativeOverlapped* pOVERLAP)
		{
			// Unpack recovers the managed Overlapped, whose AsyncResult is the
			// DeviceIoControlAsyncResult given to its constructor; any other result is ignored.
			Overlapped ovl = Overlapped.Unpack(pOVERLAP);
            DeviceIoControlAsyncResult iorr = ovl.AsyncResult as DeviceIoControlAsyncResult;
            if (iorr != null)
            {
                iorr.SetCompleted(errorCode, numBytes);
            }
		}

        /// <summary>
        /// Gives AsyncResultBase the caller's readySignal as its wait handle;
        /// DeviceIoControl_IoCompletionPort waits on that same event after issuing the IOCTL.
        /// </summary>
        private class DeviceIoControlAsyncResult : AsyncResultBase
        {
            public DeviceIoControlResult Result;
            public DeviceIoControlAsyncResult(ManualResetEvent readySignal)
                : base(null, null)
            {
                this.waitHandle = readySignal;
            }

            public void SetCompleted(uint errorCode, uint numBytesTransferred)
            {
                // Result is a struct field, so these writes change iorr in place; the uint values
                // are cast to int.
                Result.ErrorCode = (int)errorCode;
                Result.BytesTransferred = (int)numBytesTransferred;
                SetCompleted(false);
            }
        }
 
        public struct DeviceIoControlResult
        {
            public int ErrorCode;
            public int BytesTransferred;
            public DeviceIoControlResult(int errorCode, int bytesTransferred)
            {
                this.ErrorCode = errorCode;
                this.BytesTransferred = bytesTransferred;
            }
        }
	}

	#endregion

}
