/*
 * Declares the "Exclude All But This" menu action by binding the exclude-action base to
 * ExcludeAllNodesExceptSelectedRoutine.
 */
using JetBrains.Application.UI.ActionsRevised.Menu;

namespace JetBrains.velriRo.Interactive.Core.Filtering.Actions
{
  [Action("Exclude All But This", Id = 6287)]
  public class ExcludeAllNodesExceptSelectedAction : ExcludeNodesActionBase<ExcludeAllNodesExceptSelectedRoutine>
  {
  }
}
