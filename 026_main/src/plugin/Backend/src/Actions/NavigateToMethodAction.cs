/*
 * Navigates from the selected issue to the source location of its first user frame, and is bound
 * to the Enter shortcut. Update enables it only when the context has both an FqnNavigator and an
 * issue node.
 */
using System.Text;
using JetBrains.Application.DataContext;
using JetBrains.Application.UI.Actions;
using JetBrains.Application.UI.ActionsRevised;
using JetBrains.Application.UI.ActionsRevised.Menu;
using JetBrains.Common.Util;
using JetBrains.ReSharper.Feature.Services.Navigation.FqnNavigation;

namespace DPA.Plugin.Actions
{
  [Action("Navigate to Method", DefaultShortcutText = "Enter")]
  public class NavigateToMethodAction : IExecutableAction
  {
    public bool Update(
      IDataContext context,
      ActionPresentation presentation,
      DelegateUpdate nextUpdate)
    {
      return Are.AllNotNull(context.TryGetComponent<FqnNavigator>(), context.GetData(DpaDataConstants.IssueNode));
    }

    public void Execute(
      IDataContext context, DelegateExecute nextExecute)
    {
      var issueNode = context.GetData(DpaDataConstants.IssueNode);
      var navigator = context.TryGetComponent<FqnNavigator>();
      if (issueNode == null || navigator == null)
        return;

      var stackTrace = issueNode.StackTrace;
      var sb = new StringBuilder();
      // Only the first user frame is formatted, with namespaces included. The resulting text is
      // handed to the navigator as an ElementKind.Location element.
      sb.AppendIssueStackFrames(new[] { stackTrace.FirstUserFrame }, context.GetData(DpaDataConstants.ModifiedRangeStorage));
      var fqn = sb.ToString();
      navigator.NavigateTo(new Element(ElementKind.Location, fqn));
    }
  }
}
