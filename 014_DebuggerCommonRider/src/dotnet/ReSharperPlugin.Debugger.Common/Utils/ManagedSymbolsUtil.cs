/*
 * Extension helpers that relate source positions (file, line, column) and IL offsets to the
 * sequence points of managed debug symbols. GetRelativePositionOfPoint is the core comparison, and
 * IsInside, IsBefore, the position-based GetSequencePoint overloads and the expression-range
 * lookup are all built on it. Method line ranges count only non-hidden sequence points. The
 * offset-based lookups walk SequencePoints in list order, so their results are meaningful only
 * when that list is ordered by ascending offset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Debugger.Common.ManagedSymbols;
using JetBrains.Annotations;
using JetBrains.Metadata.Debug;
using JetBrains.Util;

namespace Debugger.Common.Utils
{
  public static class ManagedSymbolsUtil
  {
    /// <summary>
    /// Unknown means the sequence point is hidden or belongs to another document. Before, Inside
    /// and After say where the queried position lies relative to the sequence point's span.
    /// </summary>
    public enum RelativePosition
    {
      Unknown,
      Before,
      Inside,
      After
    }

    /// <summary>
    /// Passes the start as the end too, so Inside means the single point falls within the span.
    /// </summary>
    public static RelativePosition GetRelativePositionOfPoint(this IManagedSequencePoint sp, IManagedSymbolUrl fileUrl, int startLine, int startColumn)
    {
      return sp.GetRelativePositionOfPoint(fileUrl, startLine, startColumn, startLine, startColumn);
    }

    public static RelativePosition GetRelativePositionOfPoint(this IManagedSequencePoint sp, IManagedSymbolUrl fileUrl, int startLine, int startColumn, int endLine, int endColumn)
    {
      // Callers treat Unknown as "no match", so hidden points never match any position.
      if (sp.IsHidden || !sp.Document.Url.Match(fileUrl)) return RelativePosition.Unknown;

      // For a span 10:5-10:20, the point 10:3 gives Before, 10:10 gives Inside and 11:1 gives
      // After.
      if (startLine < sp.StartLine || startLine == sp.StartLine && startColumn < sp.StartColumn) return RelativePosition.Before;
      // The query's end must not pass the span end given by the ManagedSequencePointUtil helpers.
      // Columns are compared only when the end lines are equal.
      if (endLine <= ManagedSequencePointUtil.EndLineOrStartLineIfInvalid(sp) &&
          (endLine != ManagedSequencePointUtil.EndLineOrStartLineIfInvalid(sp) || endColumn <= ManagedSequencePointUtil.EndColumnOrMaxValue(sp)))
        return RelativePosition.Inside;

      return RelativePosition.After;
    }

    public static bool IsInside(this IManagedSequencePoint sp, IManagedSymbolUrl fileUrl, int line, int column)
    {
      return sp.GetRelativePositionOfPoint(fileUrl, line, column) == RelativePosition.Inside;
    }

    public static bool IsInside(this IManagedSymbolMethod method, int line)
    {
      var nonHiddenPoints = method.GetNonHiddenSequencePoints().ToArray();
      return nonHiddenPoints.Any(it => it.StartLine <= line) &&
             nonHiddenPoints.Any(it => ManagedSequencePointUtil.EndLineOrStartLineIfInvalid(it) >= line);
    }

    /// <summary>
    /// Uses otherSp as the reference, so this returns true when thisSp starts before otherSp. It
    /// returns false when otherSp is hidden or in another document.
    /// </summary>
    public static bool IsBefore(this IManagedSequencePoint thisSp, IManagedSequencePoint otherSp)
    {
      return otherSp.GetRelativePositionOfPoint(thisSp.Document.Url, thisSp.StartLine, thisSp.StartColumn) == RelativePosition.Before;
    }

    /// <summary>
    /// Compares coordinates only, not documents or offsets.
    /// </summary>
    public static bool LocationEquals(this IManagedSequencePoint sp, IManagedSequencePoint other)
    {
      return sp.StartLine == other.StartLine && sp.EndLine == other.EndLine && sp.StartColumn == other.StartColumn && sp.EndColumn == other.EndColumn;
    }

    public static int FindClosestLine(this IEnumerable<IManagedSymbolMethod> methods, int line)
    {
      var closestLine = 0;
      var minimalDistance = int.MaxValue;
      IManagedSymbolMethod resultMethod = null;
      foreach (var p in methods.Where(it => IsInside(it, line)))
        foreach (var sp in p.GetNonHiddenSequencePoints())
        {
          var distance = Math.Abs(sp.StartLine - line);
          if (distance < minimalDistance)
          {
            minimalDistance = distance;
            closestLine = sp.StartLine;
            resultMethod = p;
          }
        }

      if (resultMethod != null && IsInside(resultMethod, closestLine))
        return closestLine;

      return 0;
    }

    public static IEnumerable<IManagedSymbolMethod> GetMethodsFromLine(this IManagedSymbolDocument document, int line)
    {
      return document.Methods.Where(it => IsInside(it, line));
    }

    /// <summary>
    /// A hidden point at the offset is swapped for the non-hidden point nearest by offset, but only
    /// when the caller allows it.
    /// </summary>
    public static IManagedSequencePoint GetSequencePoint(this IManagedSymbolMethod method, uint offset, bool canNearestNonHidden)
    {
      var currentSp = method.GetCurrentSequencePoint(offset);
      if (currentSp != null && currentSp.IsHidden && canNearestNonHidden)
        return method.GetNearestSequencePoint(currentSp);
      return currentSp;
    }

    public static IManagedSequencePoint GetNearestSequencePoint(this IManagedSymbolMethod method, IManagedSequencePoint sequencePoint)
    {
      // Chooses the non-hidden point whose offset is closest to that of the given point.
      return method.SequencePoints.Where(it => !it.IsHidden).TakeMin(it => Math.Abs(it.Offset - sequencePoint.Offset));
    }

    [CanBeNull]
    public static IManagedSequencePoint GetCurrentSequencePoint(this IManagedSymbolMethod method, uint offset)
    {
      var sequencePoints = method.SequencePoints;

      // The result is null for an empty list or for an offset before the first point.
      if (sequencePoints.Count > 0 && sequencePoints.First().Offset <= offset)
      {
        for (var i = 1; i < sequencePoints.Count; i++)
        {
          // This is the first later point at or past the offset. An exact match returns it,
          // otherwise the previous point covers the offset. For offsets 0, 8 and 20 with target
          // 10, the point at 8 is returned, and any target past the last point returns the last
          // point.
          if (sequencePoints[i].Offset >= offset)
          {
            if (sequencePoints[i].Offset == offset) return sequencePoints[i];
            if (sequencePoints[i].Offset <= offset) return sequencePoints[i];
            return sequencePoints[i - 1];
          }
        }

        return sequencePoints.Last();
      }

      return null;
    }

    [CanBeNull]
    public static IManagedSequencePoint GetNextSequencePoint(this IManagedSymbolMethod method, IManagedSequencePoint currentSequencePoint)
    {
      var sequencePoints = method.SequencePoints;
      var currentIndex = sequencePoints.IndexOf(currentSequencePoint);
      if (currentIndex < 0) return currentSequencePoint;

      return currentIndex == sequencePoints.Count - 1 ? currentSequencePoint : sequencePoints[currentIndex + 1];
    }

    [CanBeNull]
    public static Tuple<IManagedSequencePoint, IManagedSequencePoint> GetCurrentAndNextSequencePointsByExpressionRange(this IManagedSymbolMethod method, ExpressionRange expressionRange)
    {
      var sequencePoints = method.SequencePoints;
      if (sequencePoints.IsEmpty()) return null;

      var i = 0;
      IManagedSequencePoint currentSequencePoint = null;
      while (i < sequencePoints.Count)
      {
        var sp = sequencePoints[i];
        // Each point's own document URL is passed, so the file check always passes, and only
        // hidden points give Unknown here.
        if (sp.IsInside(sp.Document.Url, expressionRange.StartLine, expressionRange.StartColumn))
        {
          currentSequencePoint = sp;
          // Advancing before the break makes the second scan start after the current point.
          i++;
          break;
        }

        i++;
      }
      if (currentSequencePoint == null) return null;

      var nextSequencePoint = currentSequencePoint;
      while (i < sequencePoints.Count)
      {
        var sp = sequencePoints[i];
        // Before means the expression end precedes this point, so this point starts after the
        // expression.
        if (sp.GetRelativePositionOfPoint(sp.Document.Url, expressionRange.EndLine, expressionRange.EndColumn) == RelativePosition.Before)
        {
          nextSequencePoint = sp;
          break;
        }

        i++;
      }

      return Tuple.Create(currentSequencePoint, nextSequencePoint);
    }

    public static IManagedSequencePoint GetSequencePoint(this IManagedSymbolMethod method, IManagedSymbolUrl fileName, int startLine, int startColumn, bool canGetNearest)
    {
      return method.GetSequencePoint(fileName, startLine, startColumn, startLine, startColumn, canGetNearest);
    }

    /// <summary>
    /// Both lines must lie within the method's line range, otherwise the result is null. Inside
    /// points win, and among them the earliest one is kept.
    /// </summary>
    public static IManagedSequencePoint GetSequencePoint(this IManagedSymbolMethod method, IManagedSymbolUrl fileName, int startLine, int startColumn, int endLine, int endColumn, bool canGetNearest)
    {
      if (!method.IsInside(startLine) || !method.IsInside(endLine)) return null;

      IManagedSequencePoint bestSp = null;
      IManagedSequencePoint spAfter = null;
      IManagedSequencePoint spBefore = null;
      foreach (var sp in method.SequencePoints)
      {
        switch (sp.GetRelativePositionOfPoint(fileName, startLine, startColumn, endLine, endColumn))
        {
          case RelativePosition.Unknown:
            break;
          case RelativePosition.Before:
            // Tracks the earliest point that starts after the queried position, only while nothing
            // Inside has been found.
            if (bestSp == null) if (spBefore == null || sp.IsBefore(spBefore)) spBefore = sp;
            break;
          case RelativePosition.Inside:
            if (bestSp == null || sp.IsBefore(bestSp)) bestSp = sp;
            break;
          case RelativePosition.After:
            // Tracks the earliest point that ends before the query but starts on the query's start
            // line.
            if (bestSp == null && sp.StartLine == startLine) if (spAfter == null || sp.IsBefore(spAfter)) spAfter = sp;
            break;
        }
      }

      // When nearest is allowed, a point earlier on the same line is preferred to the following
      // one.
      return bestSp != null ? bestSp : canGetNearest ? spAfter ?? spBefore : null;
    }

    public static IEnumerable<Tuple<IManagedSymbolMethod, IManagedSequencePoint[]>> ResolveBestMethodAndSequencePoints(this IManagedSymbolDocument document, int line, int column, bool isMultiMethodBreakpoint)
    {
      return new MethodAndSequencePointResolveProcessor(document, line, column, isMultiMethodBreakpoint).Process();
    }

    public static bool IsInternal([NotNull] this IManagedSymbolDocument document)
    {
      return document.Origin == DebugDataOrigin.Internal;
    }

    public static IEnumerable<IManagedSequencePoint> GetNonHiddenSequencePoints(this IManagedSymbolMethod method)
    {
      return method.SequencePoints.Where(it => !it.IsHidden);
    }

    public static string GetPresentation(this IManagedSymbolDocument document)
    {
      return string.Format("{0} [{1}]", document.Url.OriginUrl, document.Origin);
    }

    public static string GetPresentation(this IManagedSymbolMethod method)
    {
      return string.Format("Token: {0}, Documents: [{1}]", method.Token, string.Join(", ", method.Documents));
    }
  }
}
