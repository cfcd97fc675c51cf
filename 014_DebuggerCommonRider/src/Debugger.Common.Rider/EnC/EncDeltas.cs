using System.Collections.Generic;
using JetBrains.Annotations;

namespace Debugger.Common.EnC;

/// <summary>
/// The list is stored as passed, so null entries reach consumers unchanged.
/// </summary>
public class EncDeltas
{
  /// <summary>
  /// List of all deltas to be applied. May contain a null values - in that case instead of IL editing and/or PdbParsing only PDB symbols should be read
  /// </summary>
  public IReadOnlyList<IEnCDeltaProvider?> Deltas { get; }

  public int BuildId { get; }

  public EncDeltas([NotNull] IReadOnlyList<IEnCDeltaProvider?> deltas, int buildId)
  {
    Deltas = deltas;
    BuildId = buildId;
  }
}
