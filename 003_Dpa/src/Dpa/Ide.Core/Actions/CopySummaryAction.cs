/*
 * Copies the summary of the selected issue to the clipboard. The action is offered only when the
 * data context holds an issue node and a clipboard component is available.
 */
using System.Text;
using DPA.Plugin.Actions;
using DPA.Plugin.Dal.Storage.Impl;
using JetBrains.Application.UI.ActionSystem.ActionsRevised.Menu;
using JetBrains.Application.UI.Actions;
using JetBrains.Application.UI.ActionsRevised.Menu;
using JetBrains.Application.UI.Components;
using JetBrains.Application.DataContext;
using JetBrains.Common.Util;
using JetBrains.Util;

namespace JetBrains.DPA.Ide.Core.Actions
{
    [Action("Copy Details", DefaultShortcutText = "Ctrl+C")]
    public class CopySummaryAction : IExecutableAction
    {
        public bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
        {
            return Are.AllNotNull(context.GetData(DpaDataConstants.IssueNode), context.TryGetComponent<Clipboard>());
        }

        public void Execute(IDataContext context, DelegateExecute nextExecute)
        {
            // The text comes entirely from AppendIssueSummary, which is given the whole data
            // context that Update checked.
            var builder = new StringBuilder().AppendIssueSummary(context);
            context.GetComponent<Clipboard>().SetText(builder.ToString());
        }
    }
}
