/*
 * Extension helpers that read the selected snapshot list from a data context under the
 * DotTraceIdeDataConstants.Snapshots key.
 */
using System;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application.DataContext;
using JetBrains.Profiler.ProfilingSessions.RecentSnapshots;
using JetBrains.Util;

namespace JetBrains.DotTrace.Ide.Core.Common.Helpers.Actions
{
  public static class DataContextEx
  {
    /// <summary>
    /// Returns the only snapshot when the list holds exactly one; a missing list, an empty list or
    /// two or more snapshots give null.
    /// </summary>
    [CanBeNull]
    public static IRecentSnapshot TryGetSingleArtefact([NotNull] this IDataContext context)
    {
      if (context == null) throw new ArgumentNullException("context");
      var artefacts = context.GetData(DotTraceIdeDataConstants.Snapshots);
      return artefacts != null && artefacts.Count == 1 ? artefacts[0] : null;
    }

    /// <summary>
    /// True when at least one snapshot's index file exists; false for a missing or empty list.
    /// </summary>
    public static bool HasValidArtifacts([NotNull] this IDataContext context)
    {
      if (context == null) throw new ArgumentNullException("context");
      var artifacts = context.GetData(DotTraceIdeDataConstants.Snapshots);
      return artifacts != null && artifacts.Any(a => a.IsIndexFileExists.Value);
    }
  }
}
