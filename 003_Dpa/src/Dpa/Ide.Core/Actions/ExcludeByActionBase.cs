/*
 * Shared logic for the exclude menu actions. A subclass supplies one delegate that names the
 * selected issue's property for the caption and another that builds an exclude filter from the
 * issue. Executing adds that filter to the filter settings.
 */
using System;
using DPA.Plugin.Actions;
using DPA.Plugin.Implementation;
using DPA.Plugin.SolutionComponents;
using JetBrains.Application.UI.ActionSystem.ActionsRevised.Menu;
using JetBrains.Application.UI.Actions;
using JetBrains.Application.UI.ActionsRevised.Menu;
using JetBrains.Application.DataContext;
using JetBrains.Util;

namespace JetBrains.DPA.Ide.Core.Actions
{
  public class ExcludeByActionBase : IExecutableAction
  {
    private readonly Func<IssueNode, string> myGetPresentation;
    private readonly Func<IssueNode, IssueFilter> myCreateFilter;

    public ExcludeByActionBase(Func<IssueNode, string> getPresentation, Func<IssueNode, IssueFilter> createFilter)
    {
      myGetPresentation = getPresentation;
      myCreateFilter = createFilter;
    }

    public bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      var node = context.GetData(DpaDataConstants.IssueNode);
      // The action is unavailable when no issue is selected.
      if (node == null) return false;

      var presentationString = myGetPresentation(node);

      // An empty name also makes the action unavailable, so the menu never shows a caption with
      // nothing after it.
      if (presentationString.IsNullOrEmpty()) return false;

      // The name is appended to the caption the presentation already carries. For example, "By
      // Module" and "'Core'" give "By Module 'Core'".
      presentation.Text += " " + presentationString;

      return true;
    }

    public void Execute(IDataContext context, DelegateExecute nextExecute)
    {
      var node = context.GetData(DpaDataConstants.IssueNode);
      var filterSettings = context.TryGetComponent<FilterSettings>();
      // Does nothing if either the issue or the filter settings are missing at execution time.
      if (node == null || filterSettings == null) return;
      filterSettings.AddExcludeFilter(myCreateFilter(node));
    }
  }
}
