/*
 * Declares managed mirrors of macOS IOKit HID and CoreFoundation constants, plus the callback
 * signatures that native HID code is handed. The enum values are passed to native code as raw
 * integers, so they must keep the native numbering.
 */
using System;

namespace MsrLib.IoKit {
    /// <summary>
    /// Absolute library paths, kept as constants so that interop declarations elsewhere can name
    /// the same images.
    /// </summary>
    internal static class Frameworks {
        public const string System = "/usr/lib/libSystem.dylib";
        public const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
        public const string IOKit = "/System/Library/Frameworks/IOKit.framework/IOKit";
    }

    /// <summary>
    /// Bit flags that may be OR'ed together; None (0) requests no options.
    /// </summary>
    [Flags]
    internal enum IOHIDOptionsType : uint {
        kIOHIDOptionsTypeNone         = 0x00,
        kIOHIDOptionsTypeSeizeDevice  = 0x01
    }

    /// <summary>
    /// Values count up from 0, so Output is 1 and Feature is 2; kIOHIDReportTypeCount lands on 3,
    /// the number of real report types, and is not a type itself.
    /// </summary>
    internal enum IOHIDReportType : int {
        kIOHIDReportTypeInput = 0,
        kIOHIDReportTypeOutput,
        kIOHIDReportTypeFeature,
        kIOHIDReportTypeCount
    }

    [Flags]
    internal enum IOHIDManagerOptions : uint {
        kIOHIDManagerOptionNone                  = 0x00,
        kIOHIDManagerOptionUsePersistentProperties = 0x01,
        kIOHIDManagerOptionDoNotLoadProperties     = 0x02,
        kIOHIDManagerOptionDoNotSaveProperties     = 0x04
    }

    /// <summary>
    /// Numbering starts at 1 and each later member adds one, so kCFNumberFloat64Type is 6,
    /// kCFNumberCharType is 7 and kCFNumberCGFloatType is 16; inserting or reordering a member
    /// shifts every later value.
    /// </summary>
    internal enum CFNumberType {
        kCFNumberSInt8Type     = 1,
        kCFNumberSInt16Type,
        kCFNumberSInt32Type,
        kCFNumberSInt64Type,
        kCFNumberFloat32Type,
        kCFNumberFloat64Type,	/* 64-bit IEEE 754 */
        /* Basic C types */
        kCFNumberCharType,
        kCFNumberShortType,
        kCFNumberIntType,
        kCFNumberLongType,
        kCFNumberLongLongType,
        kCFNumberFloatType,
        kCFNumberDoubleType,
        /* Other */
        kCFNumberCFIndexType,
        kCFNumberNSIntegerType,
        kCFNumberCGFloatType,
        /// <summary>
        /// An alias of kCFNumberCGFloatType (16), not a distinct type code.
        /// </summary>
        kCFNumberMaxType = kCFNumberCGFloatType
    }

    /// <summary>
    /// A delegate passed to native code must stay referenced from managed code for as long as
    /// callbacks can arrive, or the garbage collector may reclaim it.
    /// </summary>
    internal delegate void IOHIDCallback(IntPtr context, int result, IntPtr sender);
    internal delegate void IOHIDReportCallback(IntPtr context, int result, IntPtr sender, IOHIDReportType type, int reportID, IntPtr report, CFIndex reportLength);
    internal delegate void IOHIDDeviceCallback(IntPtr context, int result, IntPtr sender, IntPtr device);
}
