/*
 * Ordered array of model stack frames with an id, which is StackTraceId.Empty when omitted.
 */
using DPA.Plugin.Model.Id;
using JetBrains.Annotations;
using System.Linq;

namespace DPA.Plugin.Model {
  public class StackTrace {
    public StackTraceId Id { get; }
    public StackFrame[] StackFrames { get; }

    /// <summary>
    /// First non-null frame that has a sequence point, or null when there is none.
    /// </summary>
    [CanBeNull]
    public StackFrame FirstUserFrame => StackFrames.FirstOrDefault(f => f != null && f.IsUserCode);

    public StackTrace(StackTraceId id, StackFrame[] stackFrames) {
      Id = id;
      StackFrames = stackFrames;
    }

    public StackTrace(StackFrame[] stackFrames) : this(StackTraceId.Empty, stackFrames) { }
  }
}
