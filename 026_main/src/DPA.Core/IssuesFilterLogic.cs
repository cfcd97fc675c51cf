/*
 * Decides whether an issue passes user include and exclude filters by matching its user-code stack
 * frames against wildcard patterns. A filter is four patterns: process, module, type and method.
 * `*` matches anything, and any other `*` acts as a wildcard. PassFilter requires some user frame
 * to match an include filter (when there are any) and no user frame to match an exclude filter.
 * The same pattern matcher serves completion lists and the process-only filtering elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DPA.Plugin.Model;
using JetBrains.Annotations;
using JetBrains.Common.Util;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace DPA.Plugin.Implementation
{
  /// <summary>
  /// Each field is either `*` to ignore that part or a pattern checked by MatchesPattern.
  /// </summary>
  public class IssueFilter
  {
    [NotNull]
    public readonly string ProcessName;
    [NotNull]
    public readonly string ModuleName;
    [NotNull]
    public readonly string NamespaceAndType;
    [NotNull]
    public readonly string MethodName;

    public IssueFilter(
      [NotNull] string processName,
      [NotNull] string moduleName,
      [NotNull] string namespaceAndType,
      [NotNull] string methodName)
    {
      ProcessName = processName;
      ModuleName = moduleName;
      NamespaceAndType = namespaceAndType;
      MethodName = methodName;
    }

    public override string ToString()
    {
      return $@"ProcessName: `{ProcessName}`, ModuleName: `{ModuleName}`, NamespaceAndType: `{NamespaceAndType}`, MethodName: `{MethodName}`";
    }
  }
  
  /// <summary>
  /// Empty lists mean no restriction: an empty Include lets every issue in, and an empty Exclude
  /// removes none.
  /// </summary>
  public class FilterState
  {
    [NotNull]
    public IReadOnlyList<IssueFilter> Include { get; }
    [NotNull]
    public IReadOnlyList<IssueFilter> Exclude { get; }

    public FilterState(
      [NotNull] IReadOnlyList<IssueFilter> include,
      [NotNull] IReadOnlyList<IssueFilter> exclude)
    {
      Include = include;
      Exclude = exclude;
    }

    public override string ToString()
    {
      return $"Include.Count: {Include.Count}, Exclude.Count: {Exclude.Count}";
    }
  }
  
  public static class IssuesFilterLogic
  {
    public static bool PassFilter(FilterState filterState, Issue issue)
    {
      return PassIncludeFilter(filterState.Include, issue) && PassExcludeFilter(filterState.Exclude, issue);
    }

    private static bool PassExcludeFilter(IReadOnlyList<IssueFilter> filters, Issue issue)
    {
      if (filters.IsEmpty()) return true;

      // Null and non-user frames are skipped. An issue with no user frames passes, because All
      // over an empty sequence is true.
      return issue.StackTrace.StackFrames.Where(f => f != null && f.IsUserCode)
        .All(frame => PassExcludeFilter(frame.Method, issue.Occurrence.SessionInfo, filters));
    }

    private static bool PassIncludeFilter([NotNull] IReadOnlyList<IssueFilter> filters, [NotNull] Issue issue)
    {
      if (filters.IsEmpty()) return true;

      // Needs at least one user frame matching some include filter, so an issue with no user
      // frames fails when include filters exist.
      return issue.StackTrace.StackFrames.Where(f => f != null && f.IsUserCode)
        .Any(frame => PassIncludeFilter(frame.Method, issue.Occurrence.SessionInfo, filters));
    }
    
    private static bool PassIncludeFilter(Method method, SessionInfo sessionInfo, IReadOnlyList<IssueFilter> filters)
    {
      return filters.Any(filter => MatchesFilter(method, sessionInfo, filter));
    }
    
    private static bool PassExcludeFilter(Method method, SessionInfo sessionInfo, IReadOnlyList<IssueFilter> filters)
    {
      return filters.All(filter => !MatchesFilter(method, sessionInfo, filter));
    }

    private static bool MatchesFilter(Method method, SessionInfo sessionInfo, IssueFilter filter)
    {
      // A field set to `*` is skipped. Process and module names compare case-insensitively, while
      // type and method names compare case-sensitively.
      if (!MatchesAny(filter.ProcessName) && !ProcessNameMatches(sessionInfo, filter)) return false;
      if (!MatchesAny(filter.ModuleName) && !MatchesPattern(filter.ModuleName, method.Module.Name, caseSensitive: false)) return false;
      if (!MatchesAny(filter.NamespaceAndType) && !MatchesPattern(filter.NamespaceAndType, method.NameParts.NamespaceAndType, caseSensitive: true)) return false;
      if (!MatchesAny(filter.MethodName) && !MatchesPattern(filter.MethodName, method.NameParts.Name, caseSensitive: true)) return false;
      return true;
    }
    
    private static bool ProcessNameMatches(SessionInfo sessionInfo, IssueFilter filter)
    {
      var processNameFromSession = GetProcessNameFromSession(sessionInfo);
      return MatchesPattern(filter.ProcessName, processNameFromSession, caseSensitive: false);
    }

    public static IReadOnlyList<string> FilterCompletion([NotNull]string pattern, IReadOnlyCollection<string> completion, bool caseSensitive = true)
    {
      // Appending `*` turns the typed text into a prefix match. Example: `Sys` becomes `Sys*`,
      // which matches `System`.
      if (!pattern.EndsWith("*"))
        pattern = pattern + "*";

      return completion
        .Where(f => MatchesPattern(pattern, f, caseSensitive))
        .ToReadonlyList();
    }

    public static bool MatchesAny([NotNull]string pattern)
    {
      return pattern == "*";
    }

    public static bool MatchesPattern([NotNull]string pattern, [NotNull]string input, bool caseSensitive = true)
    {
      // Without a wildcard the match is an exact ordinal comparison.
      if (!pattern.Contains('*'))
        return string.Equals(pattern, input, caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
      
      // Regex.Escape also escapes dots and other metacharacters, so only `*` becomes a wildcard.
      // Example: `Foo*.Bar` gives `^Foo.*\.Bar$`.
      var escaped = Regex.Escape(pattern);
      var regex = "^" + escaped.Replace("\\*", ".*") + "$";

      try
      {
        // The anchors force the whole input to match rather than a substring.
        return Regex.IsMatch(input, regex, caseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase);
      }
      catch (RegexMatchTimeoutException ex)
      {
        JetBrains.Util.Logging.Logger.LogException(ex);
        // A timed-out match is logged and counted as a match.
        return true;
      }
    }

    public static string GetProcessNameFromSession(this SessionInfo sessionInfo)
    {
      return sessionInfo.Name;
    }
  }
}
