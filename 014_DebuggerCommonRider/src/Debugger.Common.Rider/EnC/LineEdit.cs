/*
 * Groups the line-number changes for one source file path, as listed in EnCDelta.LineEdits.
 */
using System.Collections.Generic;
using JetBrains.Annotations;

namespace Debugger.Common.EnC;

public struct LineEdit
{
  public LineEdit([NotNull] string path, [NotNull] IReadOnlyList<LineChange> lineChanges)
  {
    Path = path;
    LineChanges = lineChanges;
  }

  [NotNull] public string Path { get; }
  [NotNull] public IReadOnlyList<LineChange> LineChanges { get; }
}
