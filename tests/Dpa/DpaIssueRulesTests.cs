using System.Linq;
using System.Threading.Tasks;
using DPA.Plugin.Implementation;
using DPA.Plugin.Interfaces.Services;
using DPA.Plugin.Model;
using DPA.Plugin.SolutionComponents;
using Xunit;

namespace Tests.Dpa
{
  [Collection("DPA sessions")]
  public class DpaIssueRulesTests
  {
    /// <summary>
    /// Throws unless there is exactly one issue of the type.
    /// </summary>
    private static Issue Single(DpaSolution dpa, IssueType type) => dpa.Issues.Single(issue => issue.Type == type);

    [Fact]
    public async Task IssueSeenAgainIsMatchedAndOutdatedWhenItsMethodChanges()
    {
      using var dpa = new DpaSolution();
      await dpa.WhenIssuesReady();
      await dpa.RunAttached(DpaSampleProgram.Path);
      var first = Single(dpa, IssueType.Loh);

      await dpa.RunAttached(DpaSampleProgram.Path);
      var again = Single(dpa, IssueType.Loh);
      Assert.Equal(first.IssueId, again.IssueId);
      // The same issue is matched again, but its occurrence comes from the new session.
      Assert.NotEqual(first.Occurrence.SessionInfo.Id, again.Occurrence.SessionInfo.Id);

      // The changed build gives one method another body, which outdates the LOH issue. Quiet adds
      // no new issues, so the closure listed is the one from the earlier runs.
      await dpa.RunAttached(DpaSampleProgram.ChangedPath, "quiet");
      Assert.DoesNotContain(dpa.Issues, issue => issue.IssueId == first.IssueId);
      Assert.Contains(dpa.Issues, issue => issue.Type == IssueType.Closure);
    }

    [Fact]
    public async Task ThresholdsFiltersMutingAndOutdatingHideIssues()
    {
      using var dpa = new DpaSolution();
      await dpa.WhenIssuesReady();
      await dpa.RunAttached(DpaSampleProgram.Path);
      var closure = Single(dpa, IssueType.Closure);

      var thresholds = dpa.Solution.GetComponent<ThresholdSettings>();
      // 1L << 30 is 1 GB, which hides the closure; 50 MB brings back the same issue.
      thresholds.SetThreshold(IssueType.Closure, 1L << 30);
      await DpaSolution.WhenValue(thresholds.DataProvider, values => values[IssueType.Closure] == 1L << 30);
      Assert.DoesNotContain(dpa.Issues, issue => issue.Type == IssueType.Closure);
      thresholds.SetThreshold(IssueType.Closure, 50L << 20);
      await DpaSolution.WhenValue(thresholds.DataProvider, values => values[IssueType.Closure] == 50L << 20);
      Assert.Equal(closure.IssueId, Single(dpa, IssueType.Closure).IssueId);

      var filters = dpa.Solution.GetComponent<IFilterSettings>();
      filters.AddExcludeFilter(new IssueFilter("*", "*", "DpaSample.Program", "AllocateLargeArrays"));
      await DpaSolution.WhenValue(filters.Provider, state => state.Exclude.Count == 1);
      Assert.DoesNotContain(dpa.Issues, issue => issue.Type == IssueType.Loh);

      // Muting acts at once, with nothing to wait for.
      dpa.Build<IIssuesExcludeService>().Exclude(closure.IssueId);
      Assert.DoesNotContain(dpa.Issues, issue => issue.Type == IssueType.Closure);
      Assert.Contains(closure.IssueId, dpa.Build<IIssuesExcludeService>().ExcludedIssues.Keys);

      var topSoh = Single(dpa, IssueType.TopSoh);
      await dpa.Build<IReadyIssuesProvider>().OutdateIssue(topSoh.IssueId);
      // By now LOH is filtered, the closure is muted and TopSoh is outdated.
      Assert.Empty(dpa.Issues);
    }
  }
}
