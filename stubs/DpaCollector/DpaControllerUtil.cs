// Stand-in for the DPA collector's entry points (the native ETW/EventPipe collector is not here): the factory of the
// collector's controller and the status of the collector host. Off Windows the controller is the EventPipe one
// (DpaEventPipeController), which needs no host process; the ETW collector of Windows is not stood in.
using System;
using System.Runtime.InteropServices;
using DPA.Plugin.DpaCollector.EventPipe;
using JetBrains.Common.Util.DataPipes;
using JetBrains.Lifetimes;

namespace DPA.Plugin.DpaCollector
{
  public static class DpaControllerUtil
  {
    public static bool IsEventPipeSupported => !RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

    public static IDpaController CreateDpaController(Lifetime lifetime) =>
      IsEventPipeSupported ? new DpaEventPipeController(lifetime) : throw new PlatformNotSupportedException("The ETW collector of Windows is not here");
  }
}

namespace DPA.Plugin.DpaCollector.Etw
{
  /// <summary>Whether the collector can take sessions: the EventPipe one always can; the ETW host is run by the action.</summary>
  public class DpaEtwCollectorStatus : IDpaEtwCollectorStatus
  {
    private readonly Action myRunEtwHost;
    private readonly IAsyncDataController<bool> myHostIsRunning;
    private bool myHostStarted;

    public DpaEtwCollectorStatus(Action runEtwHost)
    {
      myRunEtwHost = runEtwHost;
      myHostIsRunning = DataProviders.CreateAsync(IsHostRunning());
    }

    public void RunEtwHost()
    {
      myRunEtwHost();
      myHostStarted = true;
      ScheduleStatusUpdates();
    }

    public bool IsHostRunning() => DpaControllerUtil.IsEventPipeSupported || myHostStarted;

    public IDataProvider<bool> HostIsRunning => myHostIsRunning;

    public void ScheduleStatusUpdates() => myHostIsRunning.Value = IsHostRunning();
  }
}
