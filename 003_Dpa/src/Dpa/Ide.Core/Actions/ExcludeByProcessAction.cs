/*
 * Exclude action keyed on the process name from the issue's session info. The filter puts that
 * name in the first of four fields and leaves the others as "*".
 */
using DPA.Plugin.Implementation;
using JetBrains.Application.UI.ActionSystem.ActionsRevised.Menu;
using JetBrains.Application.UI.Actions;
using JetBrains.Application.UI.ActionsRevised.Menu;
using JetBrains.Application.DataContext;

namespace JetBrains.DPA.Ide.Core.Actions
{
  [Action("By Process", DefaultShortcutText = "")]
  public class ExcludeByProcessAction : ExcludeByActionBase
  {
    public ExcludeByProcessAction()
      : base(node => "'" + node.Info.GetProcessNameFromSession() + "'", node => new IssueFilter(node.Info.GetProcessNameFromSession(), "*", "*", "*"))
    {
    }
  }
}
