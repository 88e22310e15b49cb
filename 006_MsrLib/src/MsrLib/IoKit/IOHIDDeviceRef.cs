/*
 * Wraps an IOKit HID device handle with managed calls into the IOKit framework. Property getters
 * check the Core Foundation type ID of the returned value before wrapping or converting it. Report
 * transfers pin the managed buffer and treat its first byte as the report ID. OpenDevice records
 * the open state and options so that Dispose can close the device with the same options, and
 * callback registration and run-loop scheduling pass straight through to IOKit.
 */
using System;
using System.Runtime.InteropServices;
using MsrLib.IoKit;


namespace MsrLib.IoKit
{
	/// Internal class for marshaling opaque handle
	internal class IOHIDDeviceRef : CFTypeRef
	{
		[DllImport ("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint = "IOHIDDeviceGetProperty")]
		static extern nint IOHIDDeviceGetProperty (IOHIDDeviceRef device, CFStringRef key);
		[DllImport ("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint = "IOHIDDeviceOpen")]
		static extern int IOHIDDeviceOpen (IOHIDDeviceRef device, IOHIDOptionsType options);
		[DllImport ("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint = "IOHIDDeviceClose")]
		static extern int IOHIDDeviceClose (IOHIDDeviceRef device, IOHIDOptionsType options);
		[DllImport ("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint = "IOHIDDeviceSetReport")]
		static extern int IOHIDDeviceSetReport (IOHIDDeviceRef device, IOHIDReportType reportType, CFIndex reportID, nint report, CFIndex reportLength);
		[DllImport ("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint = "IOHIDDeviceGetReport")]
		static extern int IOHIDDeviceGetReport (IOHIDDeviceRef device, IOHIDReportType reportType, CFIndex reportID, nint report,
				ref CFIndex reportLength);
		[DllImport ("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint = "IOHIDDeviceRegisterInputReportCallback")]
		static extern void IOHIDDeviceRegisterInputReportCallback (IOHIDDeviceRef device,
				nint report, CFIndex reportLength,
				[MarshalAs(UnmanagedType.FunctionPtr)]IOHIDReportCallback callback,
				nint context);
		[DllImport ("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint = "IOHIDDeviceRegisterRemovalCallback")]
		static extern void IOHIDDeviceRegisterRemovalCallback (IOHIDDeviceRef device,
				[MarshalAs(UnmanagedType.FunctionPtr)]IOHIDCallback callback,
				nint context);
		[DllImport ("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint = "IOHIDDeviceUnscheduleFromRunLoop")]
		static extern void IOHIDDeviceUnscheduleFromRunLoop (IOHIDDeviceRef device, CFRunLoopRef runLoop, CFStringRef runLoopMode);
		[DllImport ("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint = "IOHIDDeviceScheduleWithRunLoop")]
		static extern void IOHIDDeviceScheduleWithRunLoop (IOHIDDeviceRef device, CFRunLoopRef runLoop, CFStringRef runLoopMode);

		public IOHIDDeviceRef () { }
		public IOHIDDeviceRef (nint handle, bool ownsHandle) : base (handle, ownsHandle) { }


		public CFTypeRef GetProperty (CFStringRef key)
		{
			// Under the Core Foundation Get rule the caller does not own the returned value, so
			// each wrapper is created with ownsHandle false.
			nint val = IOHIDDeviceGetProperty (this, key);
			if (val == IntPtr.Zero)
				return null;

			int typeId = CFTypeRef.CFGetTypeID (val);
			if (typeId == CFNumberRef.ClassTypeId)
				return new CFNumberRef (val, false);
			if (typeId == CFStringRef.ClassTypeId)
				return new CFStringRef (val, false);
			// Values that are neither numbers nor strings come back as a plain CFTypeRef.
			return new CFTypeRef (val, false);
		}

		public string GetStringProperty (CFStringRef key)
		{
			nint val = IOHIDDeviceGetProperty (this, key);
			if (val == IntPtr.Zero)
				return null;

			int typeId = CFTypeRef.CFGetTypeID (val);
			if (typeId == CFStringRef.ClassTypeId)
				return (new CFStringRef (val, false)).ConverToStringObject ();
			return null;
		}

		/// <summary>
		/// A missing property and a non-number both give 0, so a stored 0 cannot be told apart from
		/// absence.
		/// </summary>
		public int GetIntProperty (CFStringRef key)
		{
			nint val = IOHIDDeviceGetProperty (this, key);
			if (val == IntPtr.Zero)
				return 0;

			int typeId = CFTypeRef.CFGetTypeID (val);
			if (typeId == CFNumberRef.ClassTypeId)
				return (new CFNumberRef (val, false )).GetIntValue ();
			return 0;
		}

		public int SetReport (IOHIDReportType reportType, byte[] reportBuffer, int offset, int length)
		{
			int reportId = reportBuffer[offset];

			// Pinning keeps the garbage collector from moving the array while IOKit reads through
			// the raw pointer.
			var pinnedArray = GCHandle.Alloc (reportBuffer, GCHandleType.Pinned);
			try {
				// For example, buffer [0, 10, 11] with offset 0 and length 3 sends ID 0 with two
				// bytes starting at index 1; a nonzero ID byte stays in the data sent.
				if (reportId == 0) {
					// For a report mode, if the report ID is 0, strip it and pass only the interesting part
					++offset;
					--length;
				}
				nint bufferPointer = Marshal.UnsafeAddrOfPinnedArrayElement (reportBuffer, offset);
				return IOHIDDeviceSetReport (this, reportType, (CFIndex)reportId, bufferPointer, (CFIndex)length);
			} finally {
				pinnedArray.Free ();
			}
		}

		public int GetReport (IOHIDReportType reportType, byte[] reportBuffer, int offset, ref int length)
		{
			// Requires length bytes to fit after the report-ID byte: a 65-byte buffer at offset 0
			// allows a length of up to 64.
			if (reportBuffer.Length - (offset + 1) < length)
				throw new System.IndexOutOfRangeException ();
			int reportId = reportBuffer[offset];
			var pinnedArray = GCHandle.Alloc (reportBuffer, GCHandleType.Pinned);
			try {
				// The report-ID byte is only read and left in place; IOKit writes the report just
				// after it.
				++offset;
				nint bufferPointer = Marshal.UnsafeAddrOfPinnedArrayElement (reportBuffer, offset);
				var newLength = (CFIndex)length;
				var result = IOHIDDeviceGetReport (this, reportType, (CFIndex)reportId, bufferPointer, ref newLength);
				// length is updated to the byte count IOKit reported.
				length = (int)newLength;
				return result;
			} finally {
				pinnedArray.Free ();
			}
		}

		public int CloseDevice (IOHIDOptionsType options)
		{
			// The flag is cleared before the native close, whatever that call returns.
			_opened = false;
			return IOHIDDeviceClose (this, options);
		}
		public int OpenDevice (IOHIDOptionsType options)
		{
			// A second open with the same options succeeds without calling IOKit; different
			// options throw instead.
			if (_opened) {
				if (options == _openOptions)
					return 0; // Success
				throw new Exception ("Already opened with different options");
			}

			var rc = IOHIDDeviceOpen (this, options);
			// State is recorded only on a zero return code, so a failed open can be retried.
			if (rc == 0) {
				_opened = true;
				_openOptions = options;
			}
			return rc;
		}

		private bool _opened = false;
		private IOHIDOptionsType _openOptions;
		/// <summary>
		/// The delegate is marshaled as a function pointer, so the caller must keep it referenced
		/// while IOKit may still call it.
		/// </summary>
		public void RegisterInputReportCallback (nint report, CFIndex reportLength, IOHIDReportCallback callback, nint context)
		{
			IOHIDDeviceRegisterInputReportCallback (this, report, reportLength, callback, context);
		}

		public void RegisterRemovalCallback (IOHIDCallback callback, nint context)
		{
			IOHIDDeviceRegisterRemovalCallback (this, callback, context);
		}

		public void ScheduleWithRunLoop (CFRunLoopRef runLoop, CFStringRef runLoopMode)
		{
			IOHIDDeviceScheduleWithRunLoop (this, runLoop, runLoopMode);
		}

		public void UnscheduleFromRunLoop (CFRunLoopRef runLoop, CFStringRef runLoopMode)
		{
			IOHIDDeviceUnscheduleFromRunLoop (this, runLoop, runLoopMode);
		}


		protected override void Dispose (bool disposing)
		{
			// Only a device opened through OpenDevice is closed, using the options it was opened
			// with, before the base class's Dispose runs.
			if (disposing && _opened) {
				CloseDevice (_openOptions);
			}
			base.Dispose (disposing);
		}
	}
}
