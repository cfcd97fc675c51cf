/*
 * A value that identifies a statement along with its range status and z-index. Equality and
 * hashing use all three fields.
 */
using System;
using JetBrains.Annotations;
using JetBrains.velriRo.Workspace.Contract.DocumentsMarkup;
using JetBrains.Util.DataStructures;

namespace JetBrains.velriRo.Ide.Core.DocumentsMarkup.Model.Interface
{
  public readonly struct StatementInfo : IEquatable<StatementInfo>
  {
    public StatementInfo(StatementId statementId, StatementRangeStatus rangeStatus, int zIndex)
    {
      StatementId = statementId;
      RangeStatus = rangeStatus;
      ZIndex = zIndex;
    }

    [NotNull] public StatementId StatementId { get; }

    public StatementRangeStatus RangeStatus { get; }

    public int ZIndex { get; }

    public bool Equals(StatementInfo other) =>
      StatementId.Equals(other.StatementId) && RangeStatus == other.RangeStatus && ZIndex == other.ZIndex;

    public override bool Equals(object? obj)
    {
      // A null argument is never equal.
      if (ReferenceEquals(obj, null))
        return false;

      return obj is StatementInfo info && Equals(info);
    }

    public override int GetHashCode()
    {
      // Unchecked arithmetic lets the 397 multiply-and-XOR combination overflow and wrap instead
      // of throwing.
      unchecked
      {
        var hashCode = StatementId.GetHashCode();
        hashCode = (hashCode * 397) ^ (int) RangeStatus;
        hashCode = (hashCode * 397) ^ ZIndex;
        return hashCode;
      }
    }

    public override string ToString() =>
      $"(Id: {StatementId}, RangeStatus: {RangeStatus}, ZIndex: {ZIndex})";
  }
}
