/*
 * Model stack frame: the method, an optional sequence point and the IL offset, with an id that is
 * StackFrameId.Empty when omitted.
 */
using DPA.Plugin.Model.Id;
using JetBrains.Annotations;
using System.Diagnostics;

namespace DPA.Plugin.Model {
  [DebuggerDisplay("Method = {Method.NameParts.NamespaceAndType}.{Method.NameParts.Name}")]
  public class StackFrame {
    public StackFrameId Id { get; }
    [CanBeNull]
    public SequencePoint SequencePoint { get; }
    public Method Method { get; }
    public int IlOffset { get; }

    public StackFrame(Method method, [CanBeNull] SequencePoint sequencePoint, int ilOffset)
      : this(StackFrameId.Empty, method, sequencePoint, ilOffset) { }

    public StackFrame(StackFrameId id, Method method, [CanBeNull] SequencePoint sequencePoint, int ilOffset) {
      Id = id;
      SequencePoint = sequencePoint;
      IlOffset = ilOffset;
      Method = method;
    }

    /// <summary>
    /// StackTrace.FirstUserFrame relies on this to pick the first frame that has a sequence point.
    /// </summary>
    public bool IsUserCode => SequencePoint != null;
  }
}
