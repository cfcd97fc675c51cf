/*
 * Supplies per-statement coverage details for a document, using per-test coverage when it is
 * available. The per-test route is taken only in a solution-coverage workspace whose
 * reverse-coverage provider reports per-test info. In that case the document's test coverage list
 * is fetched asynchronously and wrapped, on the guarded main thread, in a
 * UnitTestsCoverageDetailsCollection together with the unit-test session, element and result
 * services. In every other case, including a null list, the base SimpleCoverageInfoBuilder result
 * is returned. Callers must already hold the shell reentrancy guard.
 */
namespace JetBrains.velriRo.Ide.Core.DocumentsMarkup.Model.CoverageInfoBuilders.UnitTesting
{
  using System.Collections.Generic;
  using System.Threading.Tasks;
  using JetBrains.Annotations;
  using JetBrains.Application.BuildScript.Application.Zones;
  using JetBrains.Application.Threading;
  using JetBrains.Application.Threading.Tasks;
  using JetBrains.velriRo.Shared.LightContainer;
  using JetBrains.velriRo.Shared.Tasks;
  using JetBrains.velriRo.ClientCore.Workspaces.Model.Interface;
  using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;
  using JetBrains.velriRo.Ide.Core.DocumentsMarkup.Model.CoverageInfoBuilders.Normal;
  using JetBrains.velriRo.Ide.Core.UnitTesting.Model;
  using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface;
  using JetBrains.velriRo.Workspace.Contract.DocumentsMarkup;
  using JetBrains.velriRo.Workspace.Contract.DocumentsMarkup.ReverseCoverage;
  using JetBrains.Lifetimes;
  using JetBrains.ProjectModel;
  using JetBrains.ReSharper.Psi;
  using JetBrains.ReSharper.Resources.Shell;
  using JetBrains.ReSharper.UnitTestFramework;
  using JetBrains.ReSharper.UnitTestFramework.Elements;
  using JetBrains.Util;

  [SolutionComponent]
  internal class UnitTestsCoverageInfoBuilder : SimpleCoverageInfoBuilder
  {
    [NotNull] private readonly ILogger myLogger;
    [NotNull] private readonly IUnitTestSessionRepository myUnitTestSessionRepository;
    [NotNull] private readonly IUnitTestElementManager myUnitTestElementManager;
    [NotNull] private readonly IUnitTestResultManager myUnitTestResultManager;
    [NotNull] private readonly IShellLocks myShellLocks;

    public UnitTestsCoverageInfoBuilder(
      [NotNull] ILogger logger, 
      [NotNull] IUnitTestSessionRepository unitTestSessionRepository,
      [NotNull] IUnitTestElementManager unitTestElementManager,
      [NotNull] IUnitTestResultManager unitTestResultManager,
      [NotNull] IShellLocks shellLocks) 
      : base(logger, shellLocks)
    {
      this.myLogger = logger;
      this.myUnitTestSessionRepository = unitTestSessionRepository;
      this.myUnitTestElementManager = unitTestElementManager;
      this.myUnitTestResultManager = unitTestResultManager;
      this.myShellLocks = shellLocks;
    }

    /// <summary>
    /// If the per-test lookup faults or is cancelled, the OnlyOnRanToCompletion continuation is
    /// cancelled and Unwrap yields a cancelled task; it does not fall back to the base builder, and
    /// the fault is only logged.
    /// </summary>
    public override Task<IStatementsCoverageDetailsCollection> BuildCoverageInfoAsync(Lifetime lifetime, [NotNull] FileSystemPath documentFilePath, [NotNull] ILightContainer coverageSnapshotContainer)
    {
      this.myShellLocks.ReentrancyGuard.AssertGuarded();

      var workspaceContext = coverageSnapshotContainer.GetComponent<IWorkspaceContext>();

      // Only solution-coverage workspaces take the per-test route; any other workspace gets the
      // base builder's task directly.
      if (!workspaceContext.IsSolutionCoverageWorkspace())
        return base.BuildCoverageInfoAsync(lifetime, documentFilePath, coverageSnapshotContainer);

      var documentCoverageTask = TryGetDocumentTestsCoverageAsync(documentFilePath, coverageSnapshotContainer);
      documentCoverageTask.LogOnFaulted(this.myLogger);
      return documentCoverageTask
        .ContinueWith(t =>
        {
          // A null result means the provider had no per-test info (see
          // TryGetDocumentTestsCoverageAsync), so plain statement coverage from the base builder
          // is used instead.
          if (t.Result == null)
            return base.BuildCoverageInfoAsync(lifetime, documentFilePath, coverageSnapshotContainer);

          // The collection is constructed through a MainGuard task tied to lifetime rather than
          // inline in this continuation, and that inner task is what Unwrap exposes to the caller.
          var coverageCollectionTask = myShellLocks.Tasks.StartNew(lifetime, Scheduling.MainGuard, 
            () => (IStatementsCoverageDetailsCollection) new UnitTestsCoverageDetailsCollection(t.Result, this.myUnitTestSessionRepository, 
              this.myUnitTestElementManager, this.myUnitTestResultManager, this.myShellLocks));

          coverageCollectionTask.LogOnFaulted(this.myLogger);
          return coverageCollectionTask;

        }, lifetime, TaskContinuationOptions.OnlyOnRanToCompletion, myShellLocks.Tasks.GuardedMainThreadScheduler).Unwrap();
    }

    /// <summary>
    /// Returns a completed task holding null, not a null task, when per-test info is missing; an
    /// unset Maybe reads as false here, so "not yet known" is treated the same as "unavailable".
    /// </summary>
    [NotNull]
    private static Task<IEnumerable<TestCoverageInfo>> TryGetDocumentTestsCoverageAsync(FileSystemPath documentFilePath, ILightContainer coverageSnapshotContainer)
    {
      var reverseCoverageProvider = coverageSnapshotContainer.GetComponent<IDocumentReverseCoverageProvider>();
      if (!reverseCoverageProvider.IsPerTestInfoAvailable.Maybe.ValueOrDefault)
        return Task.FromResult<IEnumerable<TestCoverageInfo>>(null);

      return reverseCoverageProvider.GetTestsCoverageInfo(documentFilePath.FullPath, null);
    }
  }
}
