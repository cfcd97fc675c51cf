/*
 * Empty action group with no insert style; OpenInViewerImpl inserts itself into it first.
 */
using JetBrains.Application.UI.ActionSystem.ActionsRevised.Menu;
using JetBrains.DotTrace.Ide.Core.Common.Actions.SnapshotList;

namespace JetBrains.DotTrace.Ide.Core.Common.Actions.SnapshotList
{
  [ActionGroup(ActionGroupInsertStyles.None)] 
  public class OpenInViewer : IAction
  {
  }
}
