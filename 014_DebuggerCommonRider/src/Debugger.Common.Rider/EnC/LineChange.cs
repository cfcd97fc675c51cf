/*
 * Maps one source line's old number to its new number after an edit.
 */
namespace Debugger.Common.EnC;

public struct LineChange
{
  public int OldLine { get; }
  public int NewLine { get; }

  public LineChange(int oldLine, int newLine)
  {
    OldLine = oldLine;
    NewLine = newLine;
  }
}
