/*
 * Presenter for the HTML export. Build goes through the shared strategy like the other formats.
 * The HTML builder additionally receives extra input directories and web proxy settings, and both
 * are read at build time. An optional path mapping root, when one is set, becomes the single extra
 * input directory.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using JetBrains.Annotations;
using JetBrains.velriRo.Interactive.Core.DocumentsMarkup.Model.Interface;
using JetBrains.velriRo.Interactive.Core.Infrastructure.Model.Interface;
using JetBrains.velriRo.Interactive.Core.Reporting.Presenters.Interface;
using JetBrains.velriRo.Interactive.Core.SnapshotCore.WorkspacePresentation;
using JetBrains.velriRo.Workspace.Contract.Infrastructure;
using JetBrains.velriRo.Workspace.Contract.Reporting;
using JetBrains.Util;

namespace JetBrains.velriRo.Interactive.Core.Reporting.Presenters
{
    [SnapshotPresentationComponent]
    internal class HtmlReportBuilderPresenter : IHtmlReportBuilderPresenter
    {
        [NotNull]
        private readonly IHtmlReportBuilder myBuilder;

        [NotNull]
        private readonly IReportBuilderPresenterStrategy myStrategy;

        [NotNull]
        private readonly IPathMappingRootProvider myPathMappingRootProvider;

        [NotNull]
        private readonly ICustomWebProxySettingsProvider myCustomWebProxySettingsProvider;

        public HtmlReportBuilderPresenter([NotNull] IHtmlReportBuilder builder,
            [NotNull] IReportBuilderPresenterStrategy strategy,
            [NotNull] IPathMappingRootProvider pathMappingRootProvider,
            [NotNull] ICustomWebProxySettingsProvider customWebProxySettingsProvider)
        {
            // Each dependency is checked eagerly, so a missing one fails at construction instead
            // of at the first export.
            myBuilder = builder ?? throw new ArgumentNullException(nameof(builder));
            myStrategy = strategy ?? throw new ArgumentNullException(nameof(strategy));
            myPathMappingRootProvider = pathMappingRootProvider ?? throw new ArgumentNullException(nameof(pathMappingRootProvider));
            myCustomWebProxySettingsProvider = customWebProxySettingsProvider ?? throw new ArgumentNullException(nameof(customWebProxySettingsProvider));
        }

        public string PresentableFormatName => "HTML";

        public string DefaultExtension => ".html";

        public void Build()
        {
            // BuildReport is handed over as the delegate, and the strategy runs it only after a
            // target file has been chosen.
            myStrategy.PerformBuild(this, BuildReport);
        }

        private Task BuildReport(string fileName, bool includeSensitiveInfo,
            ProgressId progressId)
        {
            // Both the root property's value and its path may be absent, and either one leads to a
            // null root.
            var pathMappingRoot = myPathMappingRootProvider.RootPath.Value?.FullPath;
            // For example, a root of "D:\src" gives a one-element array ["D:\src"], and no root
            // gives an empty array, so the builder never receives null.
            var additionalInputDirectories = pathMappingRoot != null
                ? new[] { pathMappingRoot }
                : JetBrains.Util.EmptyArray<string>.Instance;

            // Proxy settings are fetched fresh on every build, so a settings change takes effect
            // on the next export without recreating the presenter.
            return myBuilder.BuildReport(fileName, includeSensitiveInfo,
                false, additionalInputDirectories, myCustomWebProxySettingsProvider.GetSettings(),
                progressId);
        }
    }
}
