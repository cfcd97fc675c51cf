/*
 * Presenter for the XML-for-NDepend export. It supplies its own format name and the ".xml"
 * extension to the shared strategy's export dialog. Its build delegate forwards the chosen file,
 * the sensitive-info flag and the progress id unchanged to the NDepend report builder.
 */
using JetBrains.Annotations;
using JetBrains.velriRo.Interactive.Core.Reporting.Presenters.Interface;
using JetBrains.velriRo.Interactive.Core.SnapshotCore.WorkspacePresentation;
using JetBrains.velriRo.Workspace.Contract.Reporting;

namespace JetBrains.velriRo.Interactive.Core.Reporting.Presenters
{
    [SnapshotPresentationComponent]
    internal class NDependReportBuilderPresenter : INDependReportBuilderPresenter
    {
        [NotNull]
        private readonly INDependReportBuilder myBuilder;

        [NotNull]
        private readonly IReportBuilderPresenterStrategy myStrategy;

        public NDependReportBuilderPresenter([NotNull] INDependReportBuilder builder,
            [NotNull] IReportBuilderPresenterStrategy strategy)
        {
            // Null dependencies are rejected at construction instead of failing later inside
            // Build.
            myBuilder = builder ?? throw new System.ArgumentNullException(nameof(builder));
            myStrategy = strategy ?? throw new System.ArgumentNullException(nameof(strategy));
        }

        public string PresentableFormatName => "XML for NDepend";

        public string DefaultExtension => ".xml";

        public void Build()
        {
            // The strategy runs this delegate only after a file has been picked, and the progress
            // id it passes links the builder's progress to the UI indicator.
            myStrategy.PerformBuild(this, (fileName, includeSensitiveInfo, progressId) =>
                myBuilder.BuildReport(fileName, includeSensitiveInfo, progressId));
        }
    }
}
