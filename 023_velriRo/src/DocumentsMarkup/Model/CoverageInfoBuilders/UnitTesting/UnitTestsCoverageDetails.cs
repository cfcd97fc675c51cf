/*
 * Holds fixed test counts for one statement and refers back to its owning collection for the
 * covering tests themselves.
 */
using System.Collections.Generic;
using JetBrains.velriRo.Ide.Core.DocumentsMarkup.Model.Interface.UnitTesting;
using JetBrains.velriRo.Workspace.Contract.DocumentsMarkup;

namespace JetBrains.velriRo.Ide.Core.DocumentsMarkup.Model.CoverageInfoBuilders.UnitTesting
{
  public class UnitTestsCoverageDetails : IUnitTestsCoverageDetails
  {
    private readonly UnitTestsCoverageDetailsCollection myCollection;
    private readonly StatementId myStatementId;

    /// <summary>
    /// The constructor is internal, so instances come from within this assembly with counts
    /// computed by the caller.
    /// </summary>
    internal UnitTestsCoverageDetails(UnitTestsCoverageDetailsCollection collection, StatementId statementId,
      bool outdated, int totalTestsCount, int failedTestsCount, int outdatedTestsCount)
    {
      myCollection = collection;
      myStatementId = statementId;
      Outdated = outdated;
      TotalTestsCount = totalTestsCount;
      FailedTestsCount = failedTestsCount;
      OutdatedTestsCount = outdatedTestsCount;
    }

    /// <summary>
    /// A statement counts as covered when at least one test covers it.
    /// </summary>
    public bool IsCovered => TotalTestsCount > 0;

    public bool Outdated { get; }

    public int TotalTestsCount { get; }

    public int FailedTestsCount { get; }

    public int OutdatedTestsCount { get; }

    /// <summary>
    /// The list is not stored here. It is asked of the owning collection by statement id on each
    /// call.
    /// </summary>
    public IEnumerable<JetBrains.Util.Pair<ReSharper.UnitTestFramework.IUnitTestElement, ReSharper.UnitTestFramework.Session.IUnitTestSession>> GetCoveringTests()
    {
      return myCollection.GetCoveringTests(myStatementId);
    }
  }
}
