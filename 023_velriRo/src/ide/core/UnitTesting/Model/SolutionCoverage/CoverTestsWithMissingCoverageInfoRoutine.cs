/*
 * Runs tests under the Cover host in a unit test session, limiting the run to tests lacking
 * coverage info once any coverage info exists. Execute queues the work on the threading layer,
 * picks the criterion from the tracker's state and starts the run in the given session. The nested
 * criterion asks the missing-coverage tracker about each element.
 */
using System.Collections.Generic;
using JetBrains.Application.UI.BindableLinq.Dependencies;
using JetBrains.Application.Threading;
using JetBrains.velriRo.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Criteria;
using JetBrains.ReSharper.UnitTestFramework.Session;
using JetBrains.Util;

namespace JetBrains.velriRo.Ide.Core.UnitTesting.Model.SolutionCoverage
{
  [SolutionComponent]
  internal class CoverTestsWithMissingCoverageInfoRoutine : ICoverTestsWithMissingCoverageInfoRoutine
  {
    private readonly ISolutionCoverageMissingCoverageInfoTracker myMissingCoverageInfoTracker;
    private readonly IUnitTestingFacade myUnitTestingFacade;
    private readonly IThreading myThreading;
    private readonly IHostProvider myCoverHostProvider;

    public CoverTestsWithMissingCoverageInfoRoutine(
      ISolutionCoverageMissingCoverageInfoTracker missingCoverageInfoTracker,
      IUnitTestingFacade unitTestingFacade,
      IThreading threading)
    {
      myMissingCoverageInfoTracker = missingCoverageInfoTracker;
      myUnitTestingFacade = unitTestingFacade;
      myThreading = threading;
      // The Cover host provider is looked up once and reused for every run.
      myCoverHostProvider = UnitTestHost.Instance.GetProvider("Cover");
    }

    public void Execute(IUnitTestSession session)
    {
      myThreading.ExecuteOrQueue("CoverTestsWithMissingCoverageInfoRoutine.Execute", () =>
      {
        // With no coverage info at all, every test matching the session criterion runs; otherwise
        // the session criterion is combined with the missing-info criterion, so a test must
        // satisfy both.
        var criterion = myMissingCoverageInfoTracker.CoverageInfoExists.Value
          ? session.Criterion.Value.And(new TestsWithMissingCoverageInfoCriterion(
            session,
            myMissingCoverageInfoTracker))
          : session.Criterion.Value;
        myUnitTestingFacade.Run(criterion).Using(myCoverHostProvider).In.Session(session);
      });
    }

    private class TestsWithMissingCoverageInfoCriterion : IUnitTestElementCriterion
    {
      private readonly IUnitTestSession mySession;
      private readonly ISolutionCoverageMissingCoverageInfoTracker myMissingCoverageInfoTracker;

      public TestsWithMissingCoverageInfoCriterion(
        IUnitTestSession session,
        ISolutionCoverageMissingCoverageInfoTracker missingCoverageInfoTracker)
      {
        mySession = session;
        myMissingCoverageInfoTracker = missingCoverageInfoTracker;
      }

      /// <summary>
      /// Reports no dependencies; a match depends only on the tracker's answer for each element.
      /// </summary>
      public IEnumerable<IDependencyDefinition> Dependencies => EmptyList<IDependencyDefinition>.Instance;

      public bool Matches(IUnitTestElement element) => myMissingCoverageInfoTracker.TestCoverageInfoIsMissing(mySession, element);
    }
  }
}
