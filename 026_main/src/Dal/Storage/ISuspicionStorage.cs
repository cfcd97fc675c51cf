/*
 * Groups the entity stores for stack frames, stack traces, occurrences and sessions, each keyed by
 * its own id type. One call logs statistics for all of them.
 */
using DPA.Plugin.Dal.Storage.Impl.Util;
using DPA.Plugin.Model.Id;

namespace DPA.Plugin.Dal.Storage {
  public interface ISuspicionStorage {
    IEntityStorage<StackFrameId, StackFrame> StackFrames { get; }
    IEntityStorage<StackTraceId, StackTrace> StackTraces { get; }
    IEntityStorage<OccurrenceId, Occurrence> Occurrences { get; }
    IEntityStorage<SessionId, SessionInfo> Sessions { get; }

    void LogStatistics();
  }
}
