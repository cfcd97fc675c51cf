/*
 * Declares the "Exclude from Coverage Results" menu action, bound to ExcludeSelectedNodesRoutine.
 */
using JetBrains.Application.UI.ActionsRevised.Menu;

namespace JetBrains.velriRo.Interactive.Core.Filtering.Actions
{
  [Action("Exclude from Coverage Results", Id = 7124)]
  public class ExcludeNodesAction : ExcludeNodesActionBase<ExcludeSelectedNodesRoutine>
  {
  }
}
