/*
 * Lists expression call sites inside a line/column range of a file, synchronously or as a task. It
 * also finds the expression range starting at a given line and column, which may be null.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using JetBrains.Annotations;
using JetBrains.Lifetimes;

namespace Debugger.Common;

public interface IExpressionRangeProvider
{
  [NotNull]
  IReadOnlyList<ExpressionCallSite> GetExpressionListForRange(string filePath, int startLine, int startCol, int endLine, int endCol);

  [ItemNotNull]
  Task<IReadOnlyList<ExpressionCallSite>> GetExpressionListForRangeAsync(string filePath, int startLine, int startCol, int endLine, int endCol);

  ExpressionRange? GetExpressionRangeForStartOffset(string filePath, int startLine, int startCol);
}
