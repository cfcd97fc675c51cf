/*
 * Menu action that runs the exclude-and-create-filter routine on the selected coverage tree nodes.
 */
using JetBrains.Application.UI.ActionsRevised.Menu;


namespace JetBrains.velriRo.Interactive.Core.Filtering.Actions
{
  [Action("Exclude and Create Runtime Coverage Filter", Id = 2827)]
  public class ExcludeNodesAndCreateCoverageFilterAction : ExcludeNodesActionBase<ExcludeNodesAndCreateCoverageFilterRoutine>
  {
  }
}
