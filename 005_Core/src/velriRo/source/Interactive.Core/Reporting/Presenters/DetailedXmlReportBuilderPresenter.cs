/*
 * Presenter for the detailed XML export. It gives the export dialog a format name and the ".xml"
 * extension. On Build it passes itself and a delegate to the shared strategy. The strategy asks
 * the user for a file and later calls the delegate with the file name, the sensitive-info flag and
 * a progress id, which the delegate forwards unchanged to the detailed XML builder.
 */
using JetBrains.Annotations;
using JetBrains.velriRo.Interactive.Core.Reporting.Presenters.Interface;
using JetBrains.velriRo.Interactive.Core.SnapshotCore.WorkspacePresentation;
using JetBrains.velriRo.Workspace.Contract.Reporting;

namespace JetBrains.velriRo.Interactive.Core.Reporting.Presenters
{
    [SnapshotPresentationComponent]
    internal class DetailedXmlReportBuilderPresenter : IDetailedXmlReportBuilderPresenter
    {
        [NotNull]
        private readonly IDetailedXmlReportBuilder myBuilder;

        [NotNull]
        private readonly IReportBuilderPresenterStrategy myStrategy;

        public DetailedXmlReportBuilderPresenter([NotNull] IDetailedXmlReportBuilder builder,
            [NotNull] IReportBuilderPresenterStrategy strategy)
        {
            myBuilder = builder;
            myStrategy = strategy;
        }

        public string PresentableFormatName => "Detailed XML";

        public string DefaultExtension => ".xml";

        public void Build()
        {
            // The strategy calls this lambda only after the user has chosen a file, so fileName is
            // non-null whenever it runs.
            myStrategy.PerformBuild(this, (fileName, includeSensitiveInfo, progressId) =>
                myBuilder.BuildReport(fileName, includeSensitiveInfo, progressId));
        }
    }
}
