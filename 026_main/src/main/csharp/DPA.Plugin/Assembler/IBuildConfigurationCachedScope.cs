/*
 * Asynchronous session control for one build configuration. It starts a session either suspended
 * or with rundown and child-process options, detaches one session by id, or stops monitoring.
 */
using System.Threading.Tasks;
using DPA.Plugin.Model;
using DPA.Plugin.Interfaces;
using JetBrains.Annotations;
using DPA.Plugin.Model.Id;

namespace DPA.Plugin.Assembler {
  public interface IBuildConfigurationCachedScope
  {
    /// <summary>
    /// The result is nullable, so callers must handle getting no StartedSessionInfo back.
    /// </summary>
    Task<StartedSessionInfo?> TryStartSuspendedRunSessionAsync(ProcessInfo processInfo, bool attachChildren, bool createDetacher);
    /// <summary>
    /// The root process filter is optional and defaults to null.
    /// </summary>
    Task<SessionId> StartSessionAsync(ProcessInfo processInfo, bool withRundown,
      bool attachChildren, bool onlyChildren, [CanBeNull] DPA.Plugin.Interfaces.DpaProcessFilter rootProcessFilter = null);
    Task DetachSessionAsync(SessionId sessionId);
    Task StopMonitoringAsync();
  }
}
