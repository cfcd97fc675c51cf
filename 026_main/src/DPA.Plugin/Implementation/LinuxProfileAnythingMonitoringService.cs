/*
 * Linux implementation that always reports that no profiling is in progress.
 */
using JetBrains.Annotations;

namespace DPA.Plugin.Implementation
{
  [UsedImplicitly]
  public class LinuxProfileAnythingMonitoringService : IProfileAnythingMonitoringService
  {
    public bool IsProfilingInProgress()
    {
      return false;
    }
  }
}
