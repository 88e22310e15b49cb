using System;
using MsrLib.Logging;

namespace MsrLib
{
  /// <summary>
  /// The static entry point hosts use; every member forwards to the singleton MsrLibKernelImpl.
  /// </summary>
  public static class MsrLibKernel
  {
    private static MsrLibKernelImpl Kernel
    {
      get { return MsrLibKernelImpl.Instance; }
    }

    public static IMsrLogger Logger
    {
      get { return Kernel.Logger; }
      set { Kernel.Logger = value; }
    }

    public static MsrDeviceLaneFactory LaneFactory
    {
      get { return Kernel.LaneFactory; }
      set { Kernel.LaneFactory = value; }
    }

    public static event EventHandler LaneCreated
    {
      add { Kernel.LaneCreated += value; }
      remove { Kernel.LaneCreated -= value; }
    }

    public static LaneSelectionCallback LaneSelectionCallback
    {
      get { return Kernel.LaneSelectionCallback; }
      set { Kernel.LaneSelectionCallback = value; }
    }

    public static ILocalStorageService LocalStorageService
    {
      get { return Kernel.LocalStorageService; }
      set { Kernel.LocalStorageService = value; }
    }

    public static void Initialize()
    {
      Kernel.Initialize();
    }

    public static void Uninitialize()
    {
      Kernel.Uninitialize();
    }

    public static bool RegisterMsrDeviceEnumerator(IMsrDeviceEnumerator enumerator, int laneId)
    {
      return Kernel.RegisterMsrDeviceEnumerator(enumerator, laneId);
    }

    public static MsrDeviceLane GetLane(int laneId, bool create)
    {
      return Kernel.GetLane(laneId, create);
    }

    public static MsrDeviceLane[] GetAllLanes()
    {
      return Kernel.GetAllLanes();
    }

    public static void FindDevice(int laneId)
    {
      Kernel.FindDevice(laneId);
    }

    public static void FindDevice(int laneId, bool manual)
    {
      Kernel.FindDevice(laneId, manual);
    }
  }
}
