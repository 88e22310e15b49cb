/*
 * Hands out placeholder lanes numbered from 2000000001 upward for devices that are missing from
 * the lane configuration, under a lock so that concurrent calls cannot pick the same lane.
 */
using System;
using MsrLib;

namespace WelsaLor
{
    /// <summary>
    /// Creates temporary lanes that unknown devices plug into until they are added to the configuration.
    /// </summary>
    class UnknownDeviceManager
    {
        private static readonly object PlaceholderLaneSyncRoot = new object();

        const int UnknownDeviceLaneStart = 2000000001;
        public static int GetLane(MsrDeviceIdentity devid)
        {
            lock (PlaceholderLaneSyncRoot)
            {
                // The scan asks MsrLibKernel for each lane id in turn and takes the first lane
                // that has no device and is not already awaiting one. It marks that lane as
                // awaiting and returns its id, and returns -1 only if every id below
                // Int32.MaxValue is taken.
                for (int i = UnknownDeviceLaneStart; i < Int32.MaxValue; i++)
                {
                    SynolixLane sLane = (SynolixLane)MsrLibKernel.GetLane(i, true);
                    if (sLane.Device == null && !sLane.AwaitingUnknownDevice)
                    {
                        sLane.SetAwaitingUnknownDevice();
                        return sLane.LaneId;
                    }
                }
            }
            return -1;
        }
    }
}
