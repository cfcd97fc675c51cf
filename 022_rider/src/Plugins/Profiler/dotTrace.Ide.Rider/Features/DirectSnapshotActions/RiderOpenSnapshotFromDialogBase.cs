/*
 * An abstract action that lets the user pick one or more snapshot files in an open dialog filtered
 * to snapshot extensions, then hands each chosen path that is not empty to the snapshot activator.
 * The subclass supplies the scenario. The action is enabled only when both the activator and the
 * dialog component resolve from the data context, so execution fetches them without null checks.
 */
namespace JetBrains.DotTrace.Ide.Rider.Helpers.Actions
{
  using Application.DataContext;
  using Application.UI.Actions;
  using Core.Common.Helpers.Actions;
  using DataStructures;
  using DataStructures.Other;
  using Features.ShellComponents.Local;
  using Util;

  public abstract class RiderOpenSnapshotFromDialogBase : InterceptableDotTraceAction
  {
    protected abstract SnapshotOpeningScenario Scenario { get; }

    protected override bool PerformUpdate(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      return context.TryGetDotTraceComponent<Ide.Core.Common.Interfaces.ISnapshotActivator>() != null &&
             context.TryGetDotTraceComponent<PersistentPathDialogs>() != null;
    }

    protected override void PerformExecute(IDataContext context, DelegateExecute nextExecute)
    {
      var activator = context.GetDotTraceComponent<Ide.Core.Common.Interfaces.ISnapshotActivator>();
      var dialogs = context.GetDotTraceComponent<PersistentPathDialogs>();

      var fileSystemPaths = dialogs.OpenFilesDialog("Open Snapshot", Application.UI.Controls.FileSystem.ChooseFileType.Add(new[] {
        ".dtp",
        ".dtt",
        ".tmp"
      }, "Snapshot files"));
      if (fileSystemPaths.IsNullOrEmpty()) return;

      // If the selection is over the limit, nothing is opened; it does not open just the first
      // few.
      if(MultipleSnapshotsActions.TooManyToOpen(fileSystemPaths.Count)) return;
      foreach (var path in fileSystemPaths) 
        if (!path.IsEmpty)
          activator.Activate(path, Scenario);
    }
  }
}
