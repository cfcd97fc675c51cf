/*
 * Value types for what SuspicionStorage stores. A StackFrame ties a method to a sequence point and
 * an IL offset. A StackTrace is an array of frame ids, compared by content. An Occurrence holds a
 * total amount for one session. A SessionInfo gives a session's process name, its path and when it
 * started. StackTrace brings its own marshaller for persistent storage.
 */
using System;
using System.Linq;
using DPA.Plugin.Model.Id;
using DPA.Plugin.Util;
using JetBrains.Serialization;
using JetBrains.Util.PersistentMap;

namespace DPA.Plugin.Dal
{
  // What SuspicionStorage persists: stack traces, their frames, and the occurrences of issues in the sessions.

  public readonly record struct StackFrame
  {
    public readonly MethodId MethodId;
    /// <summary>SequencePointId.Empty where the frame is not in user code</summary>
    public readonly SequencePointId SequencePointId;
    public readonly int IlOffset;

    public StackFrame(MethodId methodId, SequencePointId sequencePointId, int ilOffset)
    {
      MethodId = methodId;
      SequencePointId = sequencePointId;
      IlOffset = ilOffset;
    }
  }

  /// <summary>
  /// A plain struct rather than a record struct, because a record's generated equality would
  /// compare the array by reference. Here, two traces with the same frame ids in the same order are
  /// equal.
  /// </summary>
  public readonly struct StackTrace : IEquatable<StackTrace>
  {
    public readonly StackFrameId[] StackFrames;

    public StackTrace(StackFrameId[] stackFrames)
    {
      StackFrames = stackFrames;
    }

    /// <summary>
    /// SequenceEqual throws when either array is null, as it is in default(StackTrace).
    /// </summary>
    public bool Equals(StackTrace other) => StackFrames.SequenceEqual(other.StackFrames);

    public override bool Equals(object obj) => obj is StackTrace other && Equals(other);

    public override int GetHashCode() => StackFrames.GetArrayHash();

    public static readonly IUnsafeMarshaller<StackTrace> UnsafeMarshaller = new StackTraceUnsafeMarshaller();

    private class StackTraceUnsafeMarshaller : IUnsafeMarshaller<StackTrace>
    {
      /// <summary>
      /// Built once and shared; it writes and reads each element of the array through
      /// StackFrameId's own marshaller.
      /// </summary>
      private static readonly IUnsafeMarshaller<StackFrameId[]> ourFramesMarshaller =
        UnsafeMarshallers.GetArrayMarshaller(StackFrameId.UnsafeMarshaller.Unmarshal, StackFrameId.UnsafeMarshaller.Marshal);

      public void Marshal(UnsafeWriter writer, StackTrace value) => ourFramesMarshaller.Marshal(writer, value.StackFrames);

      public StackTrace Unmarshal(UnsafeReader reader) => new StackTrace(ourFramesMarshaller.Unmarshal(reader));
    }
  }

  public readonly record struct Occurrence
  {
    public readonly SessionId SessionId;
    public readonly long TotalAmount;

    public Occurrence(SessionId sessionId, long totalAmount)
    {
      SessionId = sessionId;
      TotalAmount = totalAmount;
    }
  }

  public readonly record struct SessionInfo
  {
    /// <summary>StringId.Empty when the process has no name</summary>
    public readonly StringId ProcessName;
    public readonly StringId ProcessPath;
    public readonly DateTime StartTimestamp;

    public SessionInfo(StringId processName, StringId processPath, DateTime startTimestamp)
    {
      ProcessName = processName;
      ProcessPath = processPath;
      StartTimestamp = startTimestamp;
    }
  }
}
