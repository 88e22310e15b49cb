/*
 * Holds Win32 file-access constants for opening device handles, and turns the last Win32 error
 * into a .NET exception.
 */
using System;
using System.Runtime.InteropServices;

namespace SimpleMsrLib {
  class DeviceDriverHelper {
    const short FILE_ATTRIBUTE_NORMAL = 0x80;
    const short INVALID_HANDLE_VALUE = -1;
    internal const uint GENERIC_READ = 0x80000000;
    internal const uint GENERIC_WRITE = 0x40000000;
    const uint FILE_SHARE_READ = 0x00000001;
    const uint FILE_SHARE_WRITE = 0x00000002;
    const uint OPEN_EXISTING = 3;
    const uint FILE_FLAG_OVERLAPPED = 0x40000000;

    #region GetExceptionForLastError
    /// <summary>
    /// Converts the error recorded by the most recent P/Invoke call into an HRESULT and then an
    /// Exception, so it must run before any other call can overwrite that error.
    /// </summary>
    public static Exception GetExceptionForLastError() {
      int hr = Marshal.GetHRForLastWin32Error();
      return Marshal.GetExceptionForHR(hr);
    }
    #endregion
  }
}
