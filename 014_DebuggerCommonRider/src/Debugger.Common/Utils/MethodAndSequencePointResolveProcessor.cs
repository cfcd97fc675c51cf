using System;
using System.Collections.Generic;
using System.Linq;
using Debugger.Common.ManagedSymbols;
using JetBrains.Util;

namespace Debugger.Common.Utils;

/// <summary>
/// Binds a breakpoint at a line (and column, when above 0) of a document: the methods over the line, moved to the nearest
/// line with code, with their sequence points on it. Unless the breakpoint is for several methods (lambdas on one line),
/// one method is chosen: the innermost whose point holds the column, else the one whose point starts first.
/// </summary>
public class MethodAndSequencePointResolveProcessor
{
  private readonly IManagedSymbolDocument myDocument;
  private readonly int myLine;
  private readonly int myColumn;
  private readonly bool myIsMultiMethodBreakpoint;

  public MethodAndSequencePointResolveProcessor(IManagedSymbolDocument document, int line, int column, bool isMultiMethodBreakpoint)
  {
    myDocument = document;
    myLine = line;
    myColumn = column;
    myIsMultiMethodBreakpoint = isMultiMethodBreakpoint;
  }

  public IEnumerable<Tuple<IManagedSymbolMethod, IManagedSequencePoint[]>> Process()
  {
    var methods = myDocument.GetMethodsFromLine(myLine).ToList();
    var line = methods.FindClosestLine(myLine);
    if (line == 0)
      return EmptyList<Tuple<IManagedSymbolMethod, IManagedSequencePoint[]>>.Instance;

    var bound = methods.Select(method => Tuple.Create(method, GetSequencePoints(method, line))).Where(x => x.Item2.Length > 0).ToList();
    if (myIsMultiMethodBreakpoint || bound.Count <= 1)
      return bound;

    var holdingColumn = bound.Where(x => x.Item2[0].IsInside(myDocument.Url, line, myColumn)).ToList();
    return new[] { holdingColumn.Count > 0 ? holdingColumn.TakeMin(x => -x.Item2[0].StartColumn) : bound.TakeMin(x => x.Item2[0].StartColumn) };
  }

  /// <summary>The method's points that start on the line, by IL offset; only those holding the column, if any does.</summary>
  private IManagedSequencePoint[] GetSequencePoints(IManagedSymbolMethod method, int line)
  {
    var points = method.GetNonHiddenSequencePoints().Where(sp => sp.StartLine == line && sp.Document.Url.Match(myDocument.Url)).ToArray();
    var holdingColumn = points.Where(sp => sp.IsInside(myDocument.Url, line, myColumn)).ToArray();
    return myColumn > 0 && holdingColumn.Length > 0 ? holdingColumn : points;
  }
}
