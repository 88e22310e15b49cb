/*
 * Declares the dynamic loader functions from libSystem for opening, searching and closing shared
 * libraries on macOS, and resolves an exported CFString constant by symbol name.
 */
using System;
using System.Runtime.InteropServices;

namespace MsrLib.IoKit
{
    internal static class DylibUtil
    {
        [DllImport( "/usr/lib/libSystem.dylib" )]
        public static extern int dlclose( IntPtr handle );

        [DllImport( "/usr/lib/libSystem.dylib" )]
        public static extern IntPtr dlopen( string path, int mode );

        [DllImport( "/usr/lib/libSystem.dylib" )]
        public static extern IntPtr dlsym( IntPtr handle, string symbol );

        [DllImport( "/usr/lib/libSystem.dylib", EntryPoint = "dlerror" )]
        private static extern IntPtr dlerror_();

        public static CFStringRef GetCFStringRef( IntPtr handle, string symbol )
        {
            IntPtr spp = dlsym( handle, symbol );
            if ( spp == IntPtr.Zero ) {
                throw new Exception( "Couldn't find symbol: " + symbol );
            }
            // dlsym gives the address of the exported variable, so one more pointer read yields
            // the string reference it holds; a null reference maps to a null result.
            IntPtr sp = Marshal.ReadIntPtr( spp );
            if ( sp == IntPtr.Zero ) {
                return null;
            }
            return new CFStringRef( sp, false );
        }
    }
}
