/*
 * Copies the issue summary to the clipboard, followed by the issue's stack frames. It uses the
 * same availability check as the summary-only copy action.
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
    [Action("Copy Details and Stack Trace", DefaultShortcutText = "Ctrl+Shift+C")]
    public class CopySummaryWithCallStackAction : IExecutableAction
    {
        public bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
        {
            return Are.AllNotNull(context.GetData(DpaDataConstants.IssueNode), context.TryGetComponent<Clipboard>());
        }

        public void Execute(IDataContext context, DelegateExecute nextExecute)
        {
            var builder = new StringBuilder();
            builder.AppendIssueSummary(context);
            var node = context.GetData(DpaDataConstants.IssueNode);
            // If the issue node is gone by execution time, nothing reaches the clipboard, even
            // though the summary was already built.
            if (node == null) return;

           var stackTrace = node.StackTrace;
           // Null entries are dropped before the frames are formatted.
           var stackFrames = ArrayUtil.WhereNotNull(stackTrace.StackFrames);

           // Two AppendLine calls separate the summary from the frame list.
           builder.AppendLine();
           builder.AppendLine();

            var storage = context.GetData(DpaDataConstants.ModifiedRangeStorage);
            // The context's modified-range storage is handed to the frame formatter together with
            // the filtered frames.
            builder.AppendIssueStackFrames(stackFrames, storage, true);

            context.GetComponent<Clipboard>().SetText(builder.ToString());
        }
    }
}
