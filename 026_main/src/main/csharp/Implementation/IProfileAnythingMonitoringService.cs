/*
 * Reports whether profiling is currently in progress.
 */
namespace DPA.Plugin.Implementation {
  public interface IProfileAnythingMonitoringService
  {
    bool IsProfilingInProgress();
  }
}
