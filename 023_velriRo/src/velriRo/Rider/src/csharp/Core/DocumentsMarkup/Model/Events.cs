/*
 * Event arguments for changed statement ranges and changed coverage details. In both classes a
 * null set means everything changed rather than nothing. ToString renders either the listed ids or
 * the "all changed" text.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using JetBrains.velriRo.Workspace.Contract.CoverageTree;
using JetBrains.velriRo.Workspace.Contract.DocumentsMarkup;
using JetBrains.Util;

namespace JetBrains.velriRo.Ide.Core.DocumentsMarkup.Model
{
  public class StatementRangesChangedEventArgs : EventArgs
  {
    public StatementRangesChangedEventArgs(IReadOnlySet<StatementId>? changedStatements) =>
      ChangedStatements = changedStatements;

    public IReadOnlySet<StatementId>? ChangedStatements { get; }
    /// <summary>
    /// A shared instance with a null set, meaning every statement range changed.
    /// </summary>
    public static StatementRangesChangedEventArgs AllStatementsChanged = new StatementRangesChangedEventArgs(null);

    public override string ToString()
    {
      // Ids are joined with ", ".
      if (ChangedStatements is not null)
        return "Changed statement ranges: " + ChangedStatements.Select(id => id.ToString()).Join(", ");
      return "All statement ranges changed";
    }
  }

  public class CoverageDetailsChangedEventArgs
  {
    /// <summary>
    /// Null means all methods changed.
    /// </summary>
    public CoverageDetailsChangedEventArgs(IReadOnlySet<CoverageNodeId>? changedMethods) => ChangedMethods = changedMethods;

    public IReadOnlySet<CoverageNodeId>? ChangedMethods { get; }

    public override string ToString()
    {
      // Uses the same null-versus-set rule as StatementRangesChangedEventArgs.
      if (ChangedMethods is not null)
        return "Changed methods: " + ChangedMethods.Select(id => id.ToString()).Join(", ");
      return "All methods changed";
    }
  }
}
