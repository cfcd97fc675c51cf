/*
 * Defines the data-context key "DotTraceSnapshots", under which the snapshot list actions publish
 * and read the selected snapshots.
 */
using JetBrains.Application.DataContext;
using JetBrains.Profiler.ProfilingSessions.RecentSnapshots;
using System.Collections.Generic;

namespace JetBrains.DotTrace.Ide.Core.Common.Helpers.Actions {
  public class DotTraceIdeDataConstants {
    public readonly static DataConstant<IReadOnlyList<IRecentSnapshot>> Snapshots = new DataConstant<IReadOnlyList<IRecentSnapshot>>("DotTraceSnapshots");
  }
}
