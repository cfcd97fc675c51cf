/*
 * Runtime-side frames and traces pointing at RuntimeMethod objects; GetStackTrace turns a trace
 * into the model StackTrace.
 */
using DPA.Plugin.Implementation.Inspector;
using JetBrains.Annotations;
using System;
using System.Diagnostics;
using System.Linq;

namespace DPA.Plugin.Model.Runtime {
  [DebuggerDisplay("Method = {Method.NameParts.NamespaceAndType}.{Method.NameParts.Name}")]
  public class RuntimeStackFrame {
    public RuntimeStackFrame(RuntimeMethod method, [CanBeNull] SequencePoint sequencePoint, int ilOffset) {
      SequencePoint = sequencePoint;
      IlOffset = ilOffset;
      Method = method;
    }

    public bool IsUserCode => SequencePoint != null;

    [CanBeNull]
    public SequencePoint SequencePoint { get; }

    public RuntimeMethod Method { get; }
    public int IlOffset { get; }
  }

  public class RuntimeStackTrace {
    /// <summary>
    /// Must be assigned before FirstUserFrame or GetStackTrace is used; FirstUserFrame skips null
    /// entries.
    /// </summary>
    public RuntimeStackFrame[] StackFrames { get; set; }

    [CanBeNull]
    public RuntimeStackFrame FirstUserFrame => StackFrames.FirstOrDefault(f => f != null && f.IsUserCode);

    public StackTrace GetStackTrace() {
      // Keeps frame order and count, builds each StackFrame from the inner Method, and leaves the
      // trace id as StackTraceId.Empty.
      return new StackTrace(Array.ConvertAll(StackFrames, f => new StackFrame(f.Method.Method, f.SequencePoint, f.IlOffset)));
    }



  }
}
