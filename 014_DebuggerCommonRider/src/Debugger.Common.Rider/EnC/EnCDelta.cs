/*
 * Bundles what one edit-and-continue update carries for a module. That covers the project name,
 * module ID, IL, metadata and PDB deltas, the affected active statements and line edits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Util;

namespace Debugger.Common.EnC;

public struct EnCDelta
{
  public string ProjectName { get; }
  public Guid Mvid { get; }

  [NotNull] public byte[] IlDelta { get; }
  [NotNull] public byte[] MetadataDelta { get; }
    
  public PdbDelta PdbDelta { get; }
    
  [NotNull] public IReadOnlyList<ActiveStatementDelta> ActiveStatementsInUpdatedMethods { get; }
  [NotNull] public IReadOnlyList<LineEdit> LineEdits { get; }

  public EnCDelta(string projectName, Guid mvid, [NotNull] byte[] ilDelta, [NotNull] byte[] metadataDelta, PdbDelta pdbDelta, [NotNull] IEnumerable<ActiveStatementDelta> activeStatementsInUpdatedMethods, [NotNull] IReadOnlyList<LineEdit> lineEdits)
  {
    ProjectName = projectName;
    Mvid = mvid;
    IlDelta = ilDelta;
    MetadataDelta = metadataDelta;
    PdbDelta = pdbDelta;
    LineEdits = lineEdits;
    // Distinct uses ActiveStatementDelta's value equality. ToArray then snapshots the result, so
    // the stored list does not re-enumerate or track the caller's sequence.
    ActiveStatementsInUpdatedMethods = activeStatementsInUpdatedMethods.Distinct().ToArray();
  }
}
