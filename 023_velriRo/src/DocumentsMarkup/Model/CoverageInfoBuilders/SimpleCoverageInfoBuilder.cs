/*
 * Builds a coverage view for one document that only answers whether each statement is covered.
 * SimpleCoverageInfoBuilder asks the snapshot container's IDocumentStatementsCoverageProvider for
 * the file's statements coverage. When that task succeeds, it wraps the per-method results in a
 * SimpleCoverageDetailsCollection on the shell task scheduler. The collection keys each method's
 * StatementsCoverageInfo by method node id and resolves a statement by its method id and then its
 * index. Its change signal is made read-only and logged, and it lives on a lifetime that Dispose
 * terminates.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JetBrains.Annotations;
using JetBrains.Application.Threading;
using JetBrains.DataFlow;
using JetBrains.velriRo.Ide.Core.DocumentsMarkup.Model.Interface;
using JetBrains.velriRo.Shared.LightContainer;
using JetBrains.velriRo.Shared.Tasks;
using JetBrains.velriRo.Workspace.Contract.CoverageTree;
using JetBrains.velriRo.Workspace.Contract.DocumentsMarkup;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.velriRo.Ide.Core.DocumentsMarkup.Model.CoverageInfoBuilders
{
  internal class SimpleCoverageDetailsCollection : IStatementsCoverageDetailsCollection
  {
    private readonly LifetimeDefinition myLifetimeDefinition;
    private readonly IDictionary<CoverageNodeId, StatementsCoverageInfo> myMethodsCoverageInfoDictionary;

    public SimpleCoverageDetailsCollection(IEnumerable<MethodCoverageInfo> methodsCoverageInfo)
    {
      myLifetimeDefinition = Lifetime.Define();
      // ToDictionary throws if two entries share a MethodNodeId, so the provider must report each
      // method at most once.
      myMethodsCoverageInfoDictionary = methodsCoverageInfo.ToDictionary(
        info => info.MethodNodeId,
        info => info.StatementsCoverageInfo);

      // The token passed to EnsureReadonly stays local to this constructor, so nothing outside the
      // constructor holds it.
      var readonlyToken = new DataFlow.StandardPreconditions.ReadonlyToken(nameof(SimpleCoverageDetailsCollection) + ".ReadonlyToken");
      CoverageDetailsChanged = new Signal<CoverageDetailsChangedEventArgs>(myLifetimeDefinition.Lifetime,
        nameof(SimpleCoverageDetailsCollection) + "." + nameof(CoverageDetailsChanged)).EnsureReadonly(myLifetimeDefinition.Lifetime, readonlyToken);
      CoverageDetailsChanged.LogFirings(myLifetimeDefinition.Lifetime, Logger.GetLogger(GetType()));
    }

    public void Dispose() => myLifetimeDefinition.Terminate();

    public Lifetime Lifetime => myLifetimeDefinition.Lifetime;

    public IStatementCoverageDetails GetCoverageDetails(StatementId statementId)
    {
      // Synthetic statements are reported as uncovered without looking anything up.
      if (statementId.IsSynthetic())
        return SimpleCoverageDetails.Uncovered;

      // Lookups are serialized by locking on the dictionary instance itself.
      lock (myMethodsCoverageInfoDictionary)
      {
        var isCovered = false;
        // A method with no entry counts as uncovered rather than failing.
        if (myMethodsCoverageInfoDictionary.TryGetValue(statementId.MethodNodeId, out var integerSet))
          isCovered = integerSet.StatementIsCovered(statementId.StatementIndex);

        return isCovered ? SimpleCoverageDetails.Covered : SimpleCoverageDetails.Uncovered;
      }
    }

    public ISignal<CoverageDetailsChangedEventArgs> CoverageDetailsChanged { get; }
  }

  [SolutionComponent]
  internal class SimpleCoverageInfoBuilder : IDocumentStatementsCoverageInfoBuilder
  {
    private readonly ILogger myLogger;
    private readonly IShellLocks myShellLocks;

    public SimpleCoverageInfoBuilder(ILogger logger, IShellLocks shellLocks)
    {
      myLogger = logger;
      myShellLocks = shellLocks;
    }

    [NotNull]
    public virtual Task<IStatementsCoverageDetailsCollection> BuildCoverageInfoAsync(Lifetime lifetime,
      FileSystemPath documentFilePath, ILightContainer coverageSnapshotContainer)
    {
      // Callers must already be inside the shell reentrancy guard.
      myShellLocks.ReentrancyGuard.AssertGuarded();

      var documentStatementsCoverageProvider =
        coverageSnapshotContainer.GetComponent<IDocumentStatementsCoverageProvider>();
      var getStatementsCoverageTask = documentStatementsCoverageProvider.GetStatementsCoverage(
        documentFilePath.FullPath, null);

      // A fault is logged here. With OnlyOnRanToCompletion, a collection is created only when the
      // provider task completes successfully.
      getStatementsCoverageTask.LogOnFaulted(myLogger, false);
      // The continuation is bound to the caller's lifetime and runs on the shell locks task
      // scheduler.
      return getStatementsCoverageTask.ContinueWith<IStatementsCoverageDetailsCollection>(getTask =>
          new SimpleCoverageDetailsCollection(getTask.Result),
        lifetime,
        TaskContinuationOptions.OnlyOnRanToCompletion,
        myShellLocks.Tasks.Scheduler);
    }
  }
}
