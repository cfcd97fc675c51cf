/*
 * Update and Execute logic for opening snapshots selected in a list. Execute reads the selected
 * snapshots from the data context and refreshes each one in the recent snapshots collection. It
 * then activates only those whose index file exists, using a scenario that subclasses can
 * override.
 */
namespace JetBrains.DotTrace.Ide.Rider.Helpers.Actions
{
  using System.Linq;
  using Application.DataContext;
  using Application.UI.Actions;
  using Core.Common.Helpers.Actions;
  using DataStructures;
  using DataStructures.Other;
  using Profiler.ProfilingSessions.RecentSnapshots;
  using Util;

  public class RiderOpenSnapshotFromListBase
  {
    public virtual bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      return context.TryGetDotTraceComponent<Ide.Core.Common.Interfaces.ISnapshotActivator>() != null &&
             context.HasValidArtifacts();
    }
    
    public void Execute(IDataContext context, DelegateExecute nextExecute)
    {
      var files = context.GetData(DotTraceIdeDataConstants.Snapshots);
      if (files == null)
        return;
      
      if (files.Count > 0)
      {
        // A selection over the limit opens nothing and refreshes nothing.
        if (MultipleSnapshotsActions.TooManyToOpen(files.Count)) return;

        var activator = context.GetDotTraceComponent<Ide.Core.Common.Interfaces.ISnapshotActivator>();
        var recentSnapshots = context.GetDotTraceComponent<IRecentSnapshotsCollection>();
        foreach (var file in files)
        {
          recentSnapshots.RefreshSnapshot(file);
          if (file.IsIndexFileExists.Value) activator.Activate(file, Scenario);
        }
      }
    }

    protected virtual SnapshotOpeningScenario Scenario => SnapshotOpeningScenario.FromTraceTreeSearch;
  }
}
