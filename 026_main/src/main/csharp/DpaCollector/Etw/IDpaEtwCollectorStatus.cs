/*
 * Runs the ETW host and reports whether it is running, both on demand and through a data provider.
 * Status updates can also be scheduled.
 */
using JetBrains.Common.Util.DataPipes;

namespace DPA.Plugin.DpaCollector.Etw {
  public interface IDpaEtwCollectorStatus {
    void RunEtwHost();
    bool IsHostRunning();
    IDataProvider<bool> HostIsRunning { get; }
    void ScheduleStatusUpdates();
  }

  
}
