/*
 * Watches the children of a process for a lifetime. It passes child process info to
 * onChildProcess, whose bool result goes back to the monitor, and calls onSubscriptionFinished
 * when the subscription ends.
 */
using System;
using DPA.Plugin.EtwStreamingDal;
using JetBrains.Lifetimes;

namespace DPA.Plugin.Interfaces {
  public interface IChildProcessesMonitor {
    MonitoringProcessInfo StartChildProcessesMonitoring(int processId, Lifetime lifetime, Func<MonitoringProcessInfo, bool> onChildProcess, Action onSubscriptionFinished);
  }
}
