using System;
using System.Collections;
using Atlas.PalEngine;
using MsrLib.Fpe;

namespace WelsaLor.SynolixPal
{
    /// <summary>
    /// This class is basically the same as RbaPalDeviceAdapter but it only differs in a few ways.  We don't chunk files
    /// anymore (since we won't EVER use file ports on this device).   We also support writing the entire Feig firmware
    /// package by calling Feig's WriteFirmwarePackage WITHOUT having to CreateFilesOverMsrDevice, or whatever that wrapper was.
    /// </summary>
    internal class FpePalDeviceAdapter : MsrLibPalDeviceAdapter, IFpePackingListWriter
    {
        private const int IOCTL_FPE_WRITE_FILE = 0x00C1000A;

        private const int IOCTL_FPE_WRITE_PACKAGE = 0x00C1004A;

        /// <summary>
        /// Set by WritePackage before the package IOCTL. CreateFileWriteRequest reads both, so
        /// calling it before any WritePackage fails on null.
        /// </summary>
        private PalDevicePackageCommand _pkgcmd;
        private PalPackageEngine _pkgengine;

        public FpePalDeviceAdapter(MsrLib.IMsrDeviceInstance device, IPalUiControl uiControl)
            : base(device, uiControl)
        {
        }

        public override void CycleOffline()
        {
            // Nothing to do
        }

        public override void WritePackage(PalDevicePackageCommand cmd, PalPackageEngine engine)
        {
            // Writing a package one file at a time leaves us at risk of having an unbootable device if we can't
            // write the last file, firmware.
            //
            // In order to minimize the risk, we write all files in the package, including the firmware.ogz,
            // to the device at once.  The device then reboots off the new firmware if one was provided.

            _pkgcmd = cmd;
            _pkgengine = engine;
            // The adapter itself goes to the device as its IFpePackingListWriter, not an options
            // table. The fields set above must already describe this package.
            _device.Ioctl(IOCTL_FPE_WRITE_PACKAGE, this);
            // This is reported after every package write once the IOCTL returns, whether or not
            // the package held firmware.
            engine.DeviceWillReboot();
        }

        /// <summary>
        /// Write a single file without having to use CreateFilesOverMsrDevice()
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="engine"></param>
        public override void WriteFile(PalDeviceWriteCommand cmd, PalPackageEngine engine)
        {
            IDictionary options = GetFileWriteOptions(cmd);
            _device.Ioctl(IOCTL_FPE_WRITE_FILE, options);
        }

        /// <summary>
        /// Create a hashtable of options to send to the IOCTL call
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        private IDictionary GetFileWriteOptions(PalDeviceWriteCommand cmd)
        {
            var options = new Hashtable();
            options["filename"] = cmd.Filename;
            options["contents"] = cmd.FileData;
            options["progressdelay"] = 500;
            if (_uiControl != null)
                // This will give the user some feedback that progress is being made writing the package to
                // the device - good for large packages
                options["events"] = _uiControl.GetRbaFileWriteProgressObject();
            return options;
        }

        /// <summary>
        /// Builds the write options for one file of the package being written, resolving the file relative to
        /// the package location and loading its contents through the package engine.
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public IDictionary CreateFileWriteRequest(string filename)
        {
            // Standard Uri resolution against Location applies: a Location that does not end in a
            // slash loses its last segment.
            Uri absolute = new Uri(_pkgcmd.Location, filename);
            PalDeviceWriteCommand fileCmd = new PalDeviceWriteCommand();
            // The device gets the name as given in the package, not the resolved path.
            fileCmd.Filename = filename;

            // Now the PackageEngine class pulls the file's contents into the write command for us.
            _pkgengine.GetFileContents(absolute, fileCmd);
            return GetFileWriteOptions(fileCmd);
        }
    }
}
