/*
 * Declares the HID device contracts. An enumerated device info object exposes identity and opens
 * an IHidDevice. The opened device reports its report sizes and usage, and moves input, output and
 * feature reports.
 */
namespace MsrLib
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using LibUsbDotNet;
    using LibUsbDotNet.Main;
    using Microsoft.Win32.SafeHandles;
    using MsrLib.Logging;
    using LibUsbDotNet.Internal;

    /// <summary>
    /// Both ids are declared as int, though USB vendor and product ids fit in 16 bits.
    /// </summary>
    interface IUsbDeviceInfo : IDisposable
    {
        int VendorId { get; }
        int ProductId { get; }
    }

    interface IHidDeviceCommon : IUsbDeviceInfo
    {
        string DevicePath { get; }

        string GetManufacturerName();
        string GetProductName();
        string GetSerialNumber();
        int Revision { get; }
    }

    interface IHidDeviceInfo : IHidDeviceCommon, IUsbDeviceInfo
    {
        /// <summary>
        /// Returns a separate object. Both the info and the opened device are IDisposable, so each
        /// is disposed on its own.
        /// </summary>
        IHidDevice Open();
    }

    interface IHidDevice : IHidDeviceCommon, IUsbDeviceInfo
    {
        int FeatureReportByteLength { get; }
        int OutputReportByteLength { get; }
        int InputReportByteLength { get; }
        int Usage { get; }
        int UsagePage { get; }

        int ReadInputReport(byte[] buffer, int offset, int count);
        /// <summary>
        /// Follows the Begin/End asynchronous pattern. Pass the returned IAsyncResult to
        /// EndReadInputReport to get the byte count.
        /// </summary>
        IAsyncResult BeginReadInputReport(byte[] buffer, int offset, int count, AsyncCallback callback, Object state);
        int EndReadInputReport(IAsyncResult asyncResult);

        void WriteOutputReport(byte[] data, int offset, int count);

        /// <summary>
        /// One overload returns a new array for a given report id. The other fills a caller buffer
        /// and reports the length through nRead and success through its bool result.
        /// </summary>
        byte[] GetFeatureReport(byte reportId);
        bool GetFeatureReport(byte[] buffer, out int nRead);
        bool SetFeatureReport(byte[] buffer);

        void FlushQueue();

        event EventHandler DeviceRemoved;

    }

}
