/*
 * Describes a volume in a device notification: drive letter, media-change and network flags, raw
 * flags and unit mask.
 */
using System;

namespace LibUsbDotNet.DeviceNotify.Info {
  internal interface IVolumeNotifyInfo {
    string Letter { get; }
    bool ChangeAffectsMediaInDrive { get; }
    bool IsNetworkVolume { get; }
    Int16 Flags { get; }
    Int32 Unitmask { get; }
    string ToString();
  }
}
