// Stands in for the macOS IOKit proxy assembly (MsrLibIoKitProxy): the CoreFoundation and
// IOHIDManager handle types MsrLib/IoKit calls, as thin P/Invoke wrappers. They work only on
// macOS; elsewhere the first call throws DllNotFoundException.
using System;
using System.Runtime.InteropServices;

namespace MsrLib.IoKit
{
	internal struct CFIndex
	{
		private readonly nint _value;

		private CFIndex (nint value) { _value = value; }

		public static explicit operator CFIndex (int value) { return new CFIndex (value); }
		public static explicit operator int (CFIndex value) { return (int)value._value; }
	}

	/// A CoreFoundation object; an owned handle is released with CFRelease.
	internal class CFTypeRef : SafeHandle
	{
		[DllImport (Frameworks.CoreFoundation, EntryPoint = "CFGetTypeID")]
		static extern nuint CFGetTypeID_ (nint cf);
		[DllImport (Frameworks.CoreFoundation)]
		protected static extern nint CFRetain (nint cf);
		[DllImport (Frameworks.CoreFoundation)]
		static extern void CFRelease (nint cf);

		public CFTypeRef () : base (IntPtr.Zero, true) { }
		public CFTypeRef (nint handle, bool ownsHandle) : base (IntPtr.Zero, ownsHandle) { SetHandle (handle); }

		public override bool IsInvalid { get { return handle == IntPtr.Zero; } }

		protected override bool ReleaseHandle ()
		{
			CFRelease (handle);
			return true;
		}

		public static int CFGetTypeID (nint cf) { return (int)CFGetTypeID_ (cf); }

		/// A retained, owned wrapper of the same type.
		public CFTypeRef Copy ()
		{
			return (CFTypeRef)Activator.CreateInstance (GetType (), CFRetain (handle), true);
		}
	}

	internal class CFNumberRef : CFTypeRef
	{
		[DllImport (Frameworks.CoreFoundation)]
		static extern nuint CFNumberGetTypeID ();
		[DllImport (Frameworks.CoreFoundation)]
		static extern bool CFNumberGetValue (nint number, CFNumberType type, out int value);

		public static readonly int ClassTypeId = (int)CFNumberGetTypeID ();

		public CFNumberRef (nint handle, bool ownsHandle) : base (handle, ownsHandle) { }

		public int GetIntValue ()
		{
			int value;
			CFNumberGetValue (handle, CFNumberType.kCFNumberSInt32Type, out value);
			return value;
		}
	}

	internal class CFStringRef : CFTypeRef
	{
		[DllImport (Frameworks.CoreFoundation)]
		static extern nuint CFStringGetTypeID ();
		[DllImport (Frameworks.CoreFoundation)]
		static extern nint CFStringCreateWithCharacters (nint alloc, [MarshalAs (UnmanagedType.LPWStr)] string chars, nint numChars);
		[DllImport (Frameworks.CoreFoundation)]
		static extern nint CFStringGetLength (nint s);
		[DllImport (Frameworks.CoreFoundation)]
		static extern void CFStringGetCharacters (nint s, nint rangeLocation, nint rangeLength, [Out] char[] buffer);

		public static readonly int ClassTypeId = (int)CFStringGetTypeID ();

		public CFStringRef (nint handle, bool ownsHandle) : base (handle, ownsHandle) { }
		public CFStringRef (string s) : base (CFStringCreateWithCharacters (IntPtr.Zero, s, s.Length), true) { }

		public string ConverToStringObject ()
		{
			char[] chars = new char[(int)CFStringGetLength (handle)];
			CFStringGetCharacters (handle, 0, chars.Length, chars);
			return new string (chars);
		}
	}

	internal class CFRunLoopRef : CFTypeRef
	{
		[DllImport (Frameworks.CoreFoundation)]
		static extern nint CFRunLoopGetCurrent ();
		[DllImport (Frameworks.CoreFoundation)]
		static extern void CFRunLoopRun ();
		[DllImport (Frameworks.CoreFoundation)]
		static extern void CFRunLoopStop (nint rl);

		public CFRunLoopRef (nint handle, bool ownsHandle) : base (handle, ownsHandle) { }

		public static CFRunLoopRef Current { get { return new CFRunLoopRef (CFRunLoopGetCurrent (), false); } }

		public static void RunCurrent () { CFRunLoopRun (); }

		public void Stop () { CFRunLoopStop (handle); }
	}

	internal class CFSetRef : CFTypeRef
	{
		[DllImport (Frameworks.CoreFoundation)]
		static extern nint CFSetGetCount (nint set);
		[DllImport (Frameworks.CoreFoundation)]
		static extern void CFSetGetValues (nint set, [Out] IntPtr[] values);

		public CFSetRef (nint handle, bool ownsHandle) : base (handle, ownsHandle) { }

		public T[] ToArray<T> (Func<IntPtr, T> wrap)
		{
			if (IsInvalid)
				return new T[0];
			IntPtr[] values = new IntPtr[(int)CFSetGetCount (handle)];
			CFSetGetValues (handle, values);
			return Array.ConvertAll (values, p => wrap (p));
		}
	}

	internal class IOHIDManagerRef : CFTypeRef
	{
		[DllImport (Frameworks.IOKit, EntryPoint = "IOHIDManagerCreate")]
		static extern nint IOHIDManagerCreate_ (nint allocator, IOHIDManagerOptions options);
		[DllImport (Frameworks.IOKit)]
		static extern nint IOHIDManagerCopyDevices (IOHIDManagerRef manager);
		[DllImport (Frameworks.IOKit)]
		static extern void IOHIDManagerSetDeviceMatching (IOHIDManagerRef manager, nint matching);
		[DllImport (Frameworks.IOKit)]
		static extern void IOHIDManagerScheduleWithRunLoop (IOHIDManagerRef manager, CFRunLoopRef runLoop, CFStringRef runLoopMode);
		[DllImport (Frameworks.IOKit)]
		static extern void IOHIDManagerRegisterDeviceMatchingCallback (IOHIDManagerRef manager, [MarshalAs (UnmanagedType.FunctionPtr)] IOHIDDeviceCallback callback, nint context);
		[DllImport (Frameworks.IOKit)]
		static extern int IOHIDManagerClose (IOHIDManagerRef manager, IOHIDOptionsType options);

		public IOHIDManagerRef (nint handle, bool ownsHandle) : base (handle, ownsHandle) { }

		public static IOHIDManagerRef IOHIDManagerCreate (nint allocator, IOHIDManagerOptions options)
		{
			return new IOHIDManagerRef (IOHIDManagerCreate_ (allocator, options), true);
		}

		public CFSetRef GetDeviceList () { return new CFSetRef (IOHIDManagerCopyDevices (this), true); }

		public void SetDeviceMatching (nint matching) { IOHIDManagerSetDeviceMatching (this, matching); }

		public void ScheduleWithRunLoop (CFRunLoopRef runLoop, CFStringRef mode) { IOHIDManagerScheduleWithRunLoop (this, runLoop, mode); }

		public void RegisterDeviceMatchingCallback (IOHIDDeviceCallback callback, nint context)
		{
			IOHIDManagerRegisterDeviceMatchingCallback (this, callback, context);
		}

		public int CloseManager () { return IOHIDManagerClose (this, IOHIDOptionsType.kIOHIDOptionsTypeNone); }
	}

	internal static class CoreFoundationLibrary
	{
		public static readonly CFStringRef kCFRunLoopDefaultMode =
			DylibUtil.GetCFStringRef (DylibUtil.dlopen (Frameworks.CoreFoundation, 1), "kCFRunLoopDefaultMode");
	}

	/// The IOHID property keys (IOKit's IOHIDKeys.h).
	internal static class IoKitLibrary
	{
		public static readonly CFStringRef kIOHIDTransportKey = new CFStringRef ("Transport");
		public static readonly CFStringRef kIOHIDLocationIDKey = new CFStringRef ("LocationID");
		public static readonly CFStringRef kIOHIDManufacturerKey = new CFStringRef ("Manufacturer");
		public static readonly CFStringRef kIOHIDProductKey = new CFStringRef ("Product");
		public static readonly CFStringRef kIOHIDSerialNumberKey = new CFStringRef ("SerialNumber");
		public static readonly CFStringRef kIOHIDVendorIDKey = new CFStringRef ("VendorID");
		public static readonly CFStringRef kIOHIDProductIDKey = new CFStringRef ("ProductID");
		public static readonly CFStringRef kIOHIDVersionNumberKey = new CFStringRef ("VersionNumber");
		public static readonly CFStringRef kIOHIDMaxFeatureReportSizeKey = new CFStringRef ("MaxFeatureReportSize");
		public static readonly CFStringRef kIOHIDMaxOutputReportSizeKey = new CFStringRef ("MaxOutputReportSize");
		public static readonly CFStringRef kIOHIDMaxInputReportSizeKey = new CFStringRef ("MaxInputReportSize");
		public static readonly CFStringRef kIOHIDDeviceUsageKey = new CFStringRef ("DeviceUsage");
		public static readonly CFStringRef kIOHIDDeviceUsagePageKey = new CFStringRef ("DeviceUsagePage");
	}
}
