/*
 * Counts the tests covering each statement of one method, using a base count plus per-statement
 * deltas. A test whose info is UncoverableStatements counts for every statement of the method
 * except the listed indices, which get -1. Any other info type adds +1 only to the listed indices.
 * A statement's count is the base count plus its delta.
 */
using System.Collections.Generic;
using JetBrains.velriRo.Workspace.Contract.DocumentsMarkup;
using JetBrains.Util.DataStructures;

namespace JetBrains.velriRo.Ide.Core.DocumentsMarkup.Model.CoverageInfoBuilders.UnitTesting
{
  internal class MethodCoverageState
  {
    /// <summary>
    /// Each per-statement delta map holds only the indices that some test listed, and entries can
    /// be negative. Absent keys mean a delta of 0.
    /// </summary>
    private readonly IDictionary<int, int> myTotalTestsCountDeltas;
    private readonly IDictionary<int, int> myFailedTestsCountDeltas;
    private readonly IDictionary<int, int> myOutdatedTestsCountDeltas;

    private int myTotalTestsCount;
    private int myFailedTestsCount;
    private int myOutdatedTestsCount;

    public MethodCoverageState()
    {
      myTotalTestsCountDeltas = new Dictionary<int, int>();
      myFailedTestsCountDeltas = new Dictionary<int, int>();
      myOutdatedTestsCountDeltas = new Dictionary<int, int>();
    }

    public bool Outdated { get; private set; }

    /// <summary>
    /// Example: test A reports UncoverableStatements {2} and test B reports {2, 5} with another
    /// info type. The base total is 1, delta[2] is -1+1=0 and delta[5] is 1. Statements 2 and 3 get
    /// 1, and statement 5 gets 2.
    /// </summary>
    public void GetCoveringTestsCount(int statementIndex, out int totalTestsCount,
      out int failedTestsCount, out int outdatedTestsCount)
    {
      totalTestsCount = myTotalTestsCount;
      failedTestsCount = myFailedTestsCount;
      outdatedTestsCount = myOutdatedTestsCount;
      if (myTotalTestsCountDeltas.TryGetValue(statementIndex, out var delta))
        totalTestsCount += delta;
      if (myFailedTestsCountDeltas.TryGetValue(statementIndex, out delta))
        failedTestsCount += delta;
      if (myOutdatedTestsCountDeltas.TryGetValue(statementIndex, out delta))
        outdatedTestsCount += delta;
    }

    public void AddCoveringTest(
      StatementsCoverageInfo statementsCoverageInfo, bool testFailed, bool testOutdated)
    {
      // Outdated stays set once any added info is outdated, because it is ORed and never cleared.
      Outdated |= statementsCoverageInfo.Outdated;
      if (statementsCoverageInfo.InfoType == CoverageInfoType.UncoverableStatements)
      {
        myTotalTestsCount++;
        if (testFailed)
          myFailedTestsCount++;
        if (testOutdated)
          myOutdatedTestsCount++;
      }

      foreach (var statementIndex in statementsCoverageInfo.StatementIndices)
      {
        // The delta is read with a default of 0, so the first hit on an index starts from zero.
        var delta = myTotalTestsCountDeltas.GetValueSafe(statementIndex, 0);
        if (statementsCoverageInfo.InfoType == CoverageInfoType.UncoverableStatements)
          myTotalTestsCountDeltas[statementIndex] = delta - 1;
        else
          myTotalTestsCountDeltas[statementIndex] = delta + 1;

        // The failed and outdated deltas follow the same sign rule as the total, but only for
        // tests flagged failed or outdated.
        if (testFailed)
        {
          delta = myFailedTestsCountDeltas.GetValueSafe(statementIndex, 0);
          if (statementsCoverageInfo.InfoType == CoverageInfoType.UncoverableStatements)
            myFailedTestsCountDeltas[statementIndex] = delta - 1;
          else
            myFailedTestsCountDeltas[statementIndex] = delta + 1;
        }

        if (testOutdated)
        {
          delta = myOutdatedTestsCountDeltas.GetValueSafe(statementIndex, 0);
          if (statementsCoverageInfo.InfoType == CoverageInfoType.UncoverableStatements)
            myOutdatedTestsCountDeltas[statementIndex] = delta - 1;
          else
            myOutdatedTestsCountDeltas[statementIndex] = delta + 1;
        }
      }
    }
  }
}
