namespace Debugger.Common;

/// <summary>The source range of an expression.</summary>
public readonly struct ExpressionRange
{
  public ExpressionRange(int startLine, int startColumn, int endLine, int endColumn)
  {
    StartLine = startLine;
    StartColumn = startColumn;
    EndLine = endLine;
    EndColumn = endColumn;
  }

  public int StartLine { get; }
  public int StartColumn { get; }
  public int EndLine { get; }
  public int EndColumn { get; }
  public bool IsEmpty => StartLine == 0;

  public bool Contains(ExpressionRange other) =>
    (StartLine < other.StartLine || StartLine == other.StartLine && StartColumn <= other.StartColumn) &&
    (EndLine > other.EndLine || EndLine == other.EndLine && EndColumn >= other.EndColumn);
}

/// <summary>A call within an expression, where the debugger can step into.</summary>
public sealed class ExpressionCallSite
{
}
