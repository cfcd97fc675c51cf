/*
 * Exclude action keyed on the issue's module. The caption shows the module name in single quotes,
 * and the filter sets only the second of four fields, leaving the rest as "*".
 */
using DPA.Plugin.Implementation;
using JetBrains.Application.UI.ActionSystem.ActionsRevised.Menu;
using JetBrains.Application.UI.Actions;
using JetBrains.Application.UI.ActionsRevised.Menu;
using JetBrains.Application.DataContext;

namespace JetBrains.DPA.Ide.Core.Actions
{
  [Action("By Module", DefaultShortcutText = "")]
  public class ExcludeByModuleAction : ExcludeByActionBase
  {
    public ExcludeByModuleAction()
      : base(node => "'" + node.Module.Name + "'", node => new IssueFilter("*", node.Module.Name, "*", "*"))
    {
    }
  }
}
