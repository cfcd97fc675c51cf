/*
 * A context-menu action that copies the index file path of the one selected snapshot to the
 * clipboard. It is inserted last into CommonSnapshotListContextMenu and is marked for the internal
 * visibility zone.
 */
using JetBrains.Application.DataContext;
using JetBrains.Application.UI.Actions;
using JetBrains.Application.UI.ActionsRevised.Menu;
using JetBrains.Application.UI.ActionSystem.ActionsRevised.Menu;
using JetBrains.Application.UI.Components;
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.DotTrace.Ide.Core.Common.Helpers.Actions;
using JetBrains.DotTrace.Ide.Core.Common.Actions.SnapshotList;

namespace JetBrains.DotTrace.Ide.Core.Common.Actions.SnapshotList
{
  [Action("DotTraceVSCopySnapshotPathToClipboard", "Copy path", DefaultShortcutText = "Ctrl+C"),
    ZoneMarker(typeof (IInternalVisibilityZone))]
  public class CopySnapshotPathToClipboardAction : IExecutableAction, IInsertLast<CommonSnapshotListContextMenu>
  {
    public bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      // Enabled only when exactly one snapshot is selected; otherwise the decision passes to the
      // next handler in the chain.
      return context.TryGetSingleArtefact() != null || nextUpdate();
    }

    public void Execute(IDataContext context, DelegateExecute nextExecute)
    {
      // Execute checks the selection again instead of relying on Update; with zero or several
      // snapshots selected nothing is copied.
      var snapshot = context.TryGetSingleArtefact();
      if (snapshot == null)
        return;

      var clip = context.GetComponent<Clipboard>();
      clip.SetText(snapshot.IndexFilePath.FullPath);
    }
  }
}
