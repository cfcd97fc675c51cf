/*
 * Hands out fresh ids, with one method per id type: strings, metadata parts, sessions, stack
 * frames and traces, occurrences, issues, and module and method instances.
 */
using DPA.Plugin.Model.Id;

namespace DPA.Plugin.Dal.Storage {
  public interface IIdGenerator
  {
    StringId NextStringId();
    ModuleId NextModuleId();
    MethodId NextMethodId();
    DocumentId NextDocumentId();
    MethodNamePartsId NextMethodNamePartsId();
    SequencePointId NextSequencePointId();
    SessionId NextSessionId();
    StackFrameId NextStackFrameId();
    StackTraceId NextStackTraceId();
    /// <summary>
    /// NextSuspicionId returns an OccurrenceId, the same id type that the suspicion storage uses to
    /// key occurrences.
    /// </summary>
    OccurrenceId NextSuspicionId();
    IssueId NextIssueId();
    ModuleInstanceId NextModuleInstanceId();
    MethodInstanceId NextMethodInstanceId();
  }
}
