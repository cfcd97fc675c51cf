using System;
using JetBrains.Annotations;
using JetBrains.Util;
using Debugger.Common.Ranges;

namespace Debugger.Common.EnC;

/// <summary>
/// Information about active statement that is reported by listener to the active statement. Passed back up to provider on succesfull ActiveStatementsUpdated.
/// </summary>
public struct ActiveStatement
{
  /// <summary>
  /// Compared by value through InstructionId equality, which ignores NextIlOffset.
  /// </summary>
  [NotNull]
  public InstructionId InstructionId { get; }
    
    
  [CanBeNull]
  public string? DocumentNameOpt { get; }
    
    
  public PositionSpan PositionSpan { get; }
    
  public ActiveStatementFlags Flags { get; }
    
  /// <summary>
  /// Thread ids the active statement resides on.
  /// </summary>
  [NotNull]
  public uint[] ThreadIds { get; }

  /// <summary>
  /// The thread ids are stored as the array passed, not copied. With no ids given it is empty.
  /// </summary>
  public ActiveStatement(InstructionId instructionId, [CanBeNull] string? documentNameOpt, PositionSpan positionSpan, ActiveStatementFlags flags,
    params uint[] threadIds)
  {
    InstructionId = instructionId;
    DocumentNameOpt = documentNameOpt;
    PositionSpan = positionSpan;
    Flags = flags;
    ThreadIds = threadIds;
  }
}
