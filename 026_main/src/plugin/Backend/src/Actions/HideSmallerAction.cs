/*
 * Context-menu action that sets the threshold for the selected issue's type to the issue's total
 * allocation in whole megabytes. Update shows it only when the context has both an issue node and
 * ThresholdSettings, and it puts that megabyte figure into the menu text.
 */
using DPA.Plugin.Implementation.Util;
using DPA.Plugin.SolutionComponents;
using JetBrains.Application.DataContext;
using JetBrains.Application.UI.Actions;
using JetBrains.Application.UI.ActionsRevised;
using JetBrains.Application.UI.ActionsRevised.Menu;

namespace DPA.Plugin.Actions
{
  [Action("Set New Threshold")]
  public class HideSmallerAction : IExecutableAction
  {
    public bool Update(
      IDataContext context,
      ActionPresentation presentation,
      DelegateUpdate nextUpdate)
    {
      var issueNode = context.GetData(DpaDataConstants.IssueNode);
      if (issueNode == null)
        return false;
      var thresholdSettings = context.TryGetComponent<ThresholdSettings>();
      if (thresholdSettings == null)
        return false;
      presentation.Text =
        $"Set New Threshold for '{issueNode.PresentableIssueType}': {issueNode.TotalAmount.BytesToMBCeiling()} MB";
      return true;
    }

    public void Execute(
      IDataContext context, DelegateExecute nextExecute)
    {
      var issueNode = context.GetData(DpaDataConstants.IssueNode);
      var thresholdSettings = context.TryGetComponent<ThresholdSettings>();
      // The megabyte figure shown in the menu is converted back to bytes and stored. Execute
      // relies on Update having already found both the issue node and the settings.
      thresholdSettings.SetThreshold(issueNode.IssueType, issueNode.TotalAmount.BytesToMBCeiling().MBToBytes());
    }
  }
}
