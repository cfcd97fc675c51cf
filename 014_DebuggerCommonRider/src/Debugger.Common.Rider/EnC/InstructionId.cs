/*
 * Pins an executing instruction by method and IL offset, and carries a next IL offset that can be
 * filled in once. Identity, hashing and equality use only the method and IL offset. Filling in the
 * next offset therefore never changes where an instance sits in a hash set or dictionary.
 * ActiveStatementDelta.Update is the shown caller that sets it.
 */
using System;
using System.Collections.Generic;

namespace Debugger.Common.EnC;

/// <summary>
/// Sequpence point of currently-executing instruction pointer. The set of active instruction ids is passed to
/// ActiveInstructionsLoaded which is supposed to update instruction offsets.
/// </summary>
public class InstructionId : IEquatable<InstructionId>
{
  public ActiveMethod Method { get; }
  public int IlOffset { get; }
  /// <summary>
  /// Null until set; while null, NextIlOffset reports IlOffset instead.
  /// </summary>
  private int? myNextIlOffset;

  public int NextIlOffset
  {
    get => myNextIlOffset ?? IlOffset;
    set
    {
      // Write-once rule: the first assignment sticks and repeating the same value is allowed, but
      // a different value throws. For example, 12 then 12 is fine, while 12 then 14 throws.
      if(myNextIlOffset.HasValue && myNextIlOffset != value)
      {
        throw new InvalidOperationException("NextOffset already initialized");
      }

      myNextIlOffset = value;
    }
  }

  public InstructionId(ActiveMethod method, int ilOffset)
  {
    Method = method;
    IlOffset = ilOffset;
  }

  private sealed class EqualityComparer : IEqualityComparer<InstructionId>
  {
    public static IEqualityComparer<InstructionId> Instance { get; } = new EqualityComparer();

    public bool Equals(InstructionId? x, InstructionId? y)
    {
      if (ReferenceEquals(x, y)) return true;
      if (ReferenceEquals(x, null)) return false;
      if (ReferenceEquals(y, null)) return false;
      if (x.GetType() != y.GetType()) return false;
      return x.Method.Equals(y.Method) && x.IlOffset == y.IlOffset;
    }

    public int GetHashCode(InstructionId obj)
    {
      unchecked
      {
        return (obj.Method.GetHashCode() * 397) ^ obj.IlOffset;
      }
    }
  }

  public bool Equals(InstructionId? other)
  {
    return EqualityComparer.Instance.Equals(this, other);
  }

  public override bool Equals(object? obj)
  {
    if (ReferenceEquals(null, obj)) return false;
    if (ReferenceEquals(this, obj)) return true;
    if (obj.GetType() != GetType()) return false;
    return Equals((InstructionId)obj);
  }

  public override int GetHashCode()
  {
    return EqualityComparer.Instance.GetHashCode(this);
  }

  public override string ToString()
  {
    // Reads the backing field rather than the property, so an unset value prints as "not
    // initialized" instead of falling back to IlOffset.
    var nextOffset = myNextIlOffset != null ? myNextIlOffset.Value.ToString() : "not initialized";
    return $"{nameof(Method)}={Method}, {nameof(IlOffset)}={IlOffset}, {nameof(NextIlOffset)}={nextOffset}";
  }
}
