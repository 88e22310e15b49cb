/*
 * Turns package-engine commands into ioctl calls on an MSR device. WriteFile checks and normalizes
 * the file name, builds an options Hashtable, sends the write ioctl, and tells the engine the
 * device will reboot after a firmware write succeeds. CycleOffline sends its own ioctl with no
 * options.
 */
using System;
using System.Collections;
using Atlas.PalEngine;

namespace WelsaLor.SynolixPal
{
    internal class RbaPalDeviceAdapter : MsrLibPalDeviceAdapter
    {
        private const int IOCTL_RBA_WRITE_FILE = 0x0041000A;

        private const int IOCTL_RBA_CYCLE_OFFLINE = 0x00410046;

        public RbaPalDeviceAdapter(MsrLib.IMsrDeviceInstance device, IPalUiControl uiControl)
            : base(device, uiControl)
        {
        }

        public override void CycleOffline()
        {
            _device.Ioctl(IOCTL_RBA_CYCLE_OFFLINE, null);
        }

        public override void WriteFile(PalDeviceWriteCommand cmd, PalPackageEngine engine)
        {
            string name = cmd.Filename.ToUpperInvariant();
            bool isZip = name.EndsWith(".OGZ");
            // The .OGZ extension and the firmware flag must agree, so "APP.OGZ" sent as a
            // non-firmware file throws here.
            if (isZip != cmd.IsFirmware)
                throw new InvalidOperationException("Detected attempt to write non-firmware image as firmware, or vice versa");
            if (cmd.IsFirmware)
            {
                // Firmware must be named FIRMWARE.OGZ
                name = "FIRMWARE.OGZ";
            }
            else if (name.Length > 13)
            {
                // The length counts the extension, so "ABCDEFGHIJ.TXT" at 14 characters is
                // rejected.
                throw new InvalidOperationException("RBA cannot reliably handle filenames longer than 13 characters");
            }

            Hashtable h = new Hashtable();
            h["filename"] = name;
            // Firmware is always unpacked, whatever cmd.Unpack says.
            h["unpack"] = cmd.Unpack || cmd.IsFirmware;
            h["contents"] = cmd.FileData;
            h["usedisplay"] = true;
            h["progressdelay"] = 500;
            if (_uiControl != null)
                h["events"] = _uiControl.GetRbaFileWriteProgressObject();
            Hashtable ret = (Hashtable)_device.Ioctl(IOCTL_RBA_WRITE_FILE, h);
            int result = (int)ret["status"];
            // Only status 0 counts as success; any other status returns without notifying the
            // engine.
            if (result == 0)
            {
                if (cmd.IsFirmware)
                    engine.DeviceWillReboot();
            }
        }
    }
}
