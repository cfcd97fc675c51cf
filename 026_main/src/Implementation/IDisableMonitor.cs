/*
 * Reports whether DPA is disabled and raises a parameterless signal when disabling is requested.
 */
using JetBrains.DataFlow;

namespace DPA.Plugin.Implementation {
  public interface IDisableMonitor {
    bool IsDpaDisabled { get; }
    ISimpleSignal DpaDisableRequested { get; }
  }
}
