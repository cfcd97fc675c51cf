/*
 * Asynchronous session control: start a suspended run session, or a regular one with rundown,
 * child-process and root filter options; detach a session by id; or stop monitoring.
 */
using System.Threading.Tasks;
using DPA.Plugin.Assembler;
using DPA.Plugin.EtwStreamingDal;
using DPA.Plugin.Model;
using DPA.Plugin.Model.Id;
using JetBrains.Annotations;

namespace DPA.Plugin.Interfaces {
  public interface ISessionsController
  {
    /// <summary>
    /// The result is nullable, so callers must handle getting no StartedSessionInfo back.
    /// </summary>
    Task<StartedSessionInfo?> TryStartSuspendedRunSessionAsync(ProcessInfo processInfo,
      bool attachChildren, bool createDetacher);

    /// <summary>
    /// Unlike IBuildConfigurationCachedScope, this signature gives the root process filter no
    /// default, so every caller must pass it, even if only as null.
    /// </summary>
    Task<SessionId> StartSessionAsync(ProcessInfo processInfo, bool withRundown,
      bool attachChildren, bool onlyChildren, [CanBeNull] DpaProcessFilter rootProcessFilter);
    Task DetachSessionAsync(SessionId sessionId);

    Task StopMonitoringAsync();
  }
}
