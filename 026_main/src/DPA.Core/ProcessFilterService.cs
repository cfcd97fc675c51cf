/*
 * Derives from the issue filter state a check on process names alone, keeping the process patterns
 * of the include filters and of the process-only exclude filters. Each filter update rebuilds both
 * lists, and PassFilter checks a name against them case-insensitively.
 */
using System.Collections.Generic;
using System.Linq;
using DPA.Plugin.Interfaces;
using JetBrains.Common.Util.DataPipes;
using JetBrains.Lifetimes;

namespace DPA.Plugin.Implementation
{
  public class ProcessFilterService : IProcessFilterService
  {
    private List<string> myIncludeList;
    private List<string> myExcludeList;

    public ProcessFilterService(
      Lifetime lifetime,
      IDataProvider<FilterState> filterState)
    {
      filterState.Subscribe(lifetime, SetFilter);
    }

    private void SetFilter(FilterState filterState)
    {
      // Null means any process passes. That happens when there are no include filters, or when one
      // include filter allows every process, since that filter alone would admit any process.
      myIncludeList = filterState.Include.Count == 0 ||
        filterState.Include.Any(MatchesAnyProcess) ? null : filterState.Include.Select(f => f.ProcessName).ToList();
      // Only exclude filters that name a process and wildcard everything else can reject a whole
      // process. The rest exclude only some frames, so they are ignored here.
      myExcludeList = filterState.Exclude.Where(IsProcessOnlyFilter).Select(f => f.ProcessName).ToList();
    }

    private static bool MatchesAnyProcess(IssueFilter issueFilter)
    {
      return IssuesFilterLogic.MatchesAny(issueFilter.ProcessName);
    }

    private static bool IsProcessOnlyFilter(IssueFilter issueFilter)
    {
      return !IssuesFilterLogic.MatchesAny(issueFilter.ProcessName) &&
             IssuesFilterLogic.MatchesAny(issueFilter.ModuleName) &&
             IssuesFilterLogic.MatchesAny(issueFilter.MethodName) &&
             IssuesFilterLogic.MatchesAny(issueFilter.NamespaceAndType);
    }

    private bool PassIncludeFilter(string processName)
    {
      // Example: with include patterns `app*` and `svc`, `App.exe` passes and `tool` fails.
      return myIncludeList == null || myIncludeList.Any(f => IssuesFilterLogic.MatchesPattern(f, processName, caseSensitive: false));
    }

    private bool PassExcludeFilter(string processName)
    {
      return myExcludeList.All(f => !IssuesFilterLogic.MatchesPattern(f, processName, caseSensitive: false));
    }

    public bool PassFilter(string processName)
    {
      return PassIncludeFilter(processName) && PassExcludeFilter(processName);
    }
  }
}
