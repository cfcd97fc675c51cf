/*
 * Combines the statement-range and coverage-details changes into one event argument. Each set may
 * be null, and EverythingChanged sets both to null.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.velriRo.Workspace.Contract.CoverageTree;
using JetBrains.velriRo.Workspace.Contract.DocumentsMarkup;
using JetBrains.Util;

namespace JetBrains.velriRo.Ide.Core.DocumentsMarkup.Model.Interface
{
  public class CoverageChangedEventArgs : EventArgs
  {
    /// <summary>
    /// A shared instance with both sets null, read as "everything changed".
    /// </summary>
    public static CoverageChangedEventArgs EverythingChanged = new CoverageChangedEventArgs(null, null);

    public CoverageChangedEventArgs([CanBeNull] IReadOnlySet<StatementId>? statementsWithChangedRanges,
      [CanBeNull] IReadOnlySet<CoverageNodeId>? methodsWithChangedCoverageDetails)
    {
      StatementsWithChangedRanges = statementsWithChangedRanges;
      MethodsWithChangedCoverageDetails = methodsWithChangedCoverageDetails;
    }

    [CanBeNull]
    public IReadOnlySet<StatementId>? StatementsWithChangedRanges { get; }

    [CanBeNull]
    public IReadOnlySet<CoverageNodeId>? MethodsWithChangedCoverageDetails { get; }

    public override string ToString()
    {
      // "Everything changed" is printed only when both sets are null. If just one is null, it is
      // printed as a count of 0.
      if (StatementsWithChangedRanges is null && MethodsWithChangedCoverageDetails is null)
        return "Everything changed";
      return $"Changed statement ranges={StatementsWithChangedRanges?.Count ?? 0}, methods with changed coverage data={MethodsWithChangedCoverageDetails?.Count ?? 0}";
    }
  }
}
