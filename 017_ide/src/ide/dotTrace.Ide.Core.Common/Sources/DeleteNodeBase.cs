/*
 * Shared Update and Execute logic for deleting the selected snapshots through an ISessionRemover,
 * with RemoveUtil asking the user to confirm first.
 */
using JetBrains.Application.DataContext;
using JetBrains.Application.UI.Actions;
using JetBrains.DotTrace.DataStructures;
using JetBrains.DotTrace.Ide.Core.Common.Interfaces;
using JetBrains.Profiler.ProfilingSessions.RecentSnapshots;

namespace JetBrains.DotTrace.Ide.Core.Common.Helpers.Actions
{
  public class DeleteNodeBase
  {
    /// <summary>
    /// Enabled only when the selection is non-empty and an ISessionRemover component is available.
    /// </summary>
    public bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      var artefacts = context.GetData(DotTraceIdeDataConstants.Snapshots);
      var remover = context.TryGetDotTraceComponent<ISessionRemover>();
      return artefacts != null && artefacts.Count > 0 && remover != null;
    }

    public void Execute(IDataContext context, DelegateExecute nextExecute)
    {
      var remover = context.GetDotTraceComponent<ISessionRemover>();

      var artefacts = context.GetData(DotTraceIdeDataConstants.Snapshots);
      // A single snapshot gets its own confirmation and an error box if the delete fails; several
      // snapshots get one plural confirmation, and failures are not reported.
      if (artefacts.Count == 1)
        RemoveUtil.TryDeleteSnapshot(remover, artefacts[0]);
      else
        RemoveUtil.TryDeleteSnapshots(remover, artefacts);
    }
  }
}
