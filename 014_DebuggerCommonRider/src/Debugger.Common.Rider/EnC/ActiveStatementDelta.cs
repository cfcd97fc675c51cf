/*
 * Describes how an active statement on one thread maps from its old instruction to a new source
 * span after an edit. It can also fill in the old instruction's next IL offset from a symbol
 * reader. Equality and hashing go through a private comparer over thread, old instruction, new
 * span and flags. EnCDelta relies on that equality when it removes duplicates with Distinct.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Debugger.Common.ManagedSymbols;
using Debugger.Common.Ranges;
using Debugger.Common.Utils;

namespace Debugger.Common.EnC;

public class ActiveStatementDelta : IEquatable<ActiveStatementDelta>
{
  private sealed class EqualityComparer : IEqualityComparer<ActiveStatementDelta>
  {
    public static IEqualityComparer<ActiveStatementDelta> Instance { get; } = new EqualityComparer();

    public bool Equals(ActiveStatementDelta? x, ActiveStatementDelta? y)
    {
      if (ReferenceEquals(x, y)) return true;
      if (ReferenceEquals(x, null)) return false;
      if (ReferenceEquals(y, null)) return false;
      // The exact-type check means an instance of a derived type never equals a base instance,
      // even with identical fields.
      if (x.GetType() != y.GetType()) return false;

      // InstructionId equality looks only at method and IL offset, so deltas that differ only in
      // NextIlOffset still compare equal.
      return x.ThreadId == y.ThreadId && Equals(x.OldInstructionId, y.OldInstructionId) && x.NewSpan.Equals(y.NewSpan) && x.Flags == y.Flags;
    }

    public int GetHashCode(ActiveStatementDelta obj)
    {
      unchecked
      {
        var hashCode = obj.ThreadId;
        hashCode = (hashCode * 397) ^ (obj.OldInstructionId != null ? obj.OldInstructionId.GetHashCode() : 0);
        hashCode = (hashCode * 397) ^ obj.NewSpan.GetHashCode();
        hashCode = (hashCode * 397) ^ (int)obj.Flags;
        return hashCode;
      }
    }
  }

  public int ThreadId { get; }
  public InstructionId OldInstructionId { get; }
  public PositionSpan NewSpan { get; }
  public ActiveStatementFlags Flags { get; }

  public ActiveStatementDelta(int threadId, InstructionId oldInstructionId, PositionSpan newSpan, ActiveStatementFlags flags)
  {
    ThreadId = threadId;
    OldInstructionId = oldInstructionId;
    NewSpan = newSpan;
    Flags = flags;
  }

  /// <summary>
  /// Returns false without changing anything when the method is not flagged up to date or the
  /// reader has no method for the token. Otherwise it returns true, setting NextIlOffset only when
  /// a later sequence point exists.
  /// </summary>
  public bool Update(IManagedSymbolReader reader)
  {
    if (!ActiveStatementFlagsUtil.IsMethodUpToDate(Flags))
    {
      return false;
    }

    // Token is stored as int; casting back to uint restores the original unsigned token the reader
    // expects.
    var method = reader.GetMethod((uint)OldInstructionId.Method.Token);
    if (method == null)
    {
      return false;
    }

    // Takes the first sequence point, in list order, whose offset exceeds the current one. With
    // points at 0, 6, 12 and IlOffset 6 this gives 12. With IlOffset 12 none is later, so the last
    // point (12) is taken, and the check below leaves NextIlOffset unset.
    var nextSequencePoint = method.SequencePoints.FirstOrDefault(x => x.Offset > OldInstructionId.IlOffset) ?? method.SequencePoints.Last();
    if (OldInstructionId.IlOffset < nextSequencePoint.Offset)
    {
      // The setter throws if a different value was already stored, so repeated Update calls only
      // succeed while they keep finding the same offset.
      OldInstructionId.NextIlOffset = nextSequencePoint.Offset;
    }

    return true;
  }

  public override string ToString()
  {
    return $"{nameof(ThreadId)}={ThreadId}, {nameof(OldInstructionId)}={OldInstructionId}, {nameof(NewSpan)}={NewSpan}, {nameof(Flags)}={Flags}";
  }

  public bool Equals(ActiveStatementDelta? other)
  {
    return EqualityComparer.Instance.Equals(this, other);
  }

  public override bool Equals(object? obj)
  {
    if (ReferenceEquals(null, obj)) return false;
    if (ReferenceEquals(this, obj)) return true;
    if (obj.GetType() != GetType()) return false;
    return Equals((ActiveStatementDelta)obj);
  }

  public override int GetHashCode()
  {
    return EqualityComparer.Instance.GetHashCode(this);
  }
}
