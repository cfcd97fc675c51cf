using System.Collections.Generic;
using System.Linq;

namespace Debugger.Common.EnC;

public static class ActiveStatementFlagsUtil
{
  public static bool IsMethodUpToDate(ActiveStatementFlags flags) => (flags & ActiveStatementFlags.MethodUpToDate) != 0;
}

/// <summary>Where the lines of an edit went: the old line of each moved method to its new one.</summary>
public class LineChangesManager
{
  private readonly Dictionary<int, int> myNewLines;

  private LineChangesManager(Dictionary<int, int> newLines)
  {
    myNewLines = newLines;
  }

  public static LineChangesManager Create(IReadOnlyList<LineChange> lineChanges)
  {
    return new LineChangesManager(lineChanges.GroupBy(x => x.OldLine).ToDictionary(x => x.Key, x => x.Last().NewLine));
  }

  public bool TryGetNewLine(int oldLine, out int newLine) => myNewLines.TryGetValue(oldLine, out newLine);
}
