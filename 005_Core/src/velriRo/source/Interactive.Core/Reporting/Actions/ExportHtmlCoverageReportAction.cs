/*
 * Menu actions that export coverage of the focused workspace as HTML, JSON, XML, detailed XML or
 * XML for NDepend. Each concrete action only picks the presenter interface. The shared base class
 * does the work. It finds the focused workspace presentation, gives up if that presentation has no
 * health tracker or the tracker reports communication issues, and otherwise asks the presentation
 * for a presenter of the chosen type. Update shows the action only when such a presenter is found.
 * Execute looks the presenter up again and starts its build.
 */
using JetBrains.Annotations;
using JetBrains.Application.DataContext;
using JetBrains.Application.UI.Actions;
using JetBrains.Application.UI.ActionsRevised.Menu;
using JetBrains.velriRo.ClientCore.Workspaces.Model.Interface;
using JetBrains.velriRo.Interactive.Core.Reporting.Presenters.Interface;
using JetBrains.velriRo.Interactive.Core.Resources;
using JetBrains.velriRo.Interactive.Core.SnapshotCore.WorkspacePresentation;

namespace JetBrains.velriRo.Interactive.Core.Reporting.Actions
{
    [Action("Export to HTML...", Icon = typeof(ReportingThemedIcons.HtmlReport))]
    public class ExportHtmlCoverageReportAction : ExportCoverageReportActionBase<IHtmlReportBuilderPresenter>
    {
    }

    [Action("Export to JSON...", Icon = typeof(ReportingThemedIcons.JsonReport))]
    public class ExportJsonCoverageReportAction : ExportCoverageReportActionBase<IJsonReportBuilderPresenter>
    {
    }

    [Action("Export to XML...", Icon = typeof(ReportingThemedIcons.XmlReport))]
    public class ExportXmlCoverageReportAction : ExportCoverageReportActionBase<IXmlReportBuilderPresenter>
    {
    }

    [Action("Export to Detailed XML...", Icon = typeof(ReportingThemedIcons.XmlReport))]
    public class ExportDetailedXmlCoverageReportAction : ExportCoverageReportActionBase<IDetailedXmlReportBuilderPresenter>
    {
    }

    [Action("Export to XML for NDepend...", Icon = typeof(ReportingThemedIcons.XmlReport))]
    public class ExportNDependCoverageReportAction : ExportCoverageReportActionBase<INDependReportBuilderPresenter>
    {
    }

    /// <summary>
    /// T is the presenter interface that one export format resolves from the focused workspace
    /// presentation.
    /// </summary>
    public abstract class ExportCoverageReportActionBase<T> : IExecutableAction where T : class, IReportBuilderPresenter
    {
        public bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
        {
            var presenter = TryGetReportBuilderPresenter(context);

            var result = presenter != null;
            // The action is hidden, not just disabled, whenever no presenter can be resolved.
            presentation.Visible = result;
            return result;
        }

        public void Execute(IDataContext context, DelegateExecute nextExecute)
        {
            // The lookup is repeated rather than cached from Update, so the workspace state is
            // checked again at the moment of execution.
            var presenter = TryGetReportBuilderPresenter(context);
            // If the lookup now fails, nothing happens and no error is shown.
            presenter?.Build();
        }

        [CanBeNull]
        private static IReportBuilderPresenter TryGetReportBuilderPresenter(IDataContext context)
        {
            var presentation = context.TryGetFocusedWorkspacePresentation();

            var healthTracker = presentation?.TryGetComponent<IWorkspaceHealthTracker>();
            // A null tracker also covers the case where no workspace presentation is focused,
            // because of the null-conditional call above.
            if (healthTracker == null || healthTracker.HasCommunicationIssues)
            {
                return null;
            }

            // presentation cannot be null here: a non-null healthTracker could only have come from
            // a non-null presentation.
            return presentation.TryGetComponent<T>();
        }
    }
}
