/*
 * Builds and applies the issue filter for a search box and per-type toggles. Create turns the
 * search text and toggle map into up to three optional predicates: a type filter, plus either a
 * sequence-point-id set (for text in the "Sequence Point Id: " format) or an identifier matcher
 * (for any other non-empty text). Match then checks an issue against them, and any predicate left
 * null is skipped. GenerateSequencePointSearchString writes text in the format that Create
 * recognises.
 */
using System;
using System.Linq;
using DPA.Plugin.Model;
using DPA.Plugin.Model.Id;
using JetBrains.Annotations;
using JetBrains.ReSharper.Psi.Util;
using JetBrains.Text;
using JetBrains.Util;
using JetBrains.Util.Extension;

namespace JetBrains.DPA.Ide.Core.Presentation {
  public class Matchers {
    /// <summary>
    /// Null when every issue type toggle is enabled, so no type filtering happens.
    /// </summary>
    [CanBeNull] public Func<Issue, bool> IssueTypeMatcher { get; }
    [CanBeNull] public Func<SequencePoint, bool> SequencePointMatcher { get; }
    /// <summary>
    /// Set only when the search is not a sequence-point search and is non-empty, so it is never set
    /// together with SequencePointMatcher.
    /// </summary>
    [CanBeNull] private IdentifierMatcher IdentifierMatcher { get; }

    private const string SequencePointSearchPrefix = "Sequence Point Id: ";

    private const string SequencePointSearchSeparator = ",";

    private Matchers([CanBeNull] Func<Issue, bool> issueTypeMatcher, [CanBeNull] Func<SequencePoint, bool> sequencePointMatcher,
                     [CanBeNull] IdentifierMatcher identifierMatcher) {
      IssueTypeMatcher = issueTypeMatcher;
      SequencePointMatcher = sequencePointMatcher;
      IdentifierMatcher = identifierMatcher;
    }

    /// <summary>
    /// The type filter is applied first. A sequence-point search matches if any non-null stack
    /// frame carries a listed id; frames without a sequence point are ignored. An identifier search
    /// matches on a frame method's type-and-name, the allocated type name, or the presented issue
    /// type. With neither set, every issue that passes the type filter matches.
    /// </summary>
    public bool Match(Issue issue) {
      if (IssueTypeMatcher != null && !IssueTypeMatcher(issue))
        return false;
      if (SequencePointMatcher != null)
        return issue.StackTrace.StackFrames.WhereNotNull().Any(frame => frame.SequencePoint != null && SequencePointMatcher(frame.SequencePoint));
      if (IdentifierMatcher != null)
        return issue.StackTrace.StackFrames.WhereNotNull().Any(frame => IdentifierMatcher.Matches(frame.Method.NameParts.TypeAndName)) ||
               IdentifierMatcher.Matches(issue.AllocatedTypeName) ||
               IdentifierMatcher.Matches(IssueTypeEx.Present(issue.Type));
      return true;
    }

    [NotNull]
    public static Matchers Create(string searchText, System.Collections.Generic.Dictionary<IssueType, bool> typeTogglesEnabled) {
      // The lookup is built only if some toggle is off; with all toggles on, the null matcher lets
      // every type through.
      var issueTypeMatcher = typeTogglesEnabled.Values.Any(enabled => !enabled)
                               ? new Func<Issue, bool>(issue => typeTogglesEnabled[issue.Type])
                               : null;

      Func<SequencePoint, bool> sequencePointMatcher = null;
      IdentifierMatcher identifierMatcher = null;
 
      if (IsSequencePointSearchString(searchText))
      { 
        // Parts that fail to parse are dropped, e.g. "Sequence Point Id: 12,abc,7" yields the ids
        // {12, 7}.
        var sequencePointIdsAsString = searchText.Substring(SequencePointSearchPrefix.Length).Split(SequencePointSearchSeparator); 

        var ids = sequencePointIdsAsString.SelectNotNull(id => long.TryParse(id, out long sequencePointIdAsLong) ? new SequencePointId(sequencePointIdAsLong) : (SequencePointId?)null)
                                          .ToJetHashSet();

        if (!ids.IsEmpty()) {
          sequencePointMatcher = sequencePoint => ids.Contains(sequencePoint.Id); 
        }
        else {
          // If no id parses, the search still stays in sequence-point mode and matches nothing,
          // rather than falling back to identifier matching.
          sequencePointMatcher = _ => false;
        }
      }
      else { 
        identifierMatcher = CreateIdentifierMatcher(searchText); 
      }

      return new Matchers(issueTypeMatcher, sequencePointMatcher, identifierMatcher);
    }

    [CanBeNull]
    private static IdentifierMatcher CreateIdentifierMatcher(string searchQuery) {
      // An empty search gives no identifier matcher, so Match accepts every issue of an enabled
      // type.
      if (StringUtil.IsNullOrEmpty(searchQuery)) {
        return null;
      }

      // Text wrapped in double quotes is matched strictly with its quotes removed, e.g. "\"Foo\""
      // becomes Foo. A bare pair of quotes fails the length > 2 check and is matched relaxed as
      // written.
      if (searchQuery.Length > 2 && searchQuery[0] == '"' && searchQuery[searchQuery.Length - 1] == '"') {
        return new IdentifierMatcher(searchQuery.Substring(1, searchQuery.Length - 2),
                                     IdentifierMatchingStyle.Strict,
                                     TypoCorrectionType.None);
      }

      return new IdentifierMatcher(searchQuery, IdentifierMatchingStyle.Relaxed, true);
    }

    public static string GenerateSequencePointSearchString(System.Collections.Generic.IEnumerable<SequencePointId> sequencePointIds) {
      return SequencePointSearchPrefix + sequencePointIds.AsEnumerable().AggregateString(SequencePointSearchSeparator);
    }

    public static bool IsSequencePointSearchString(string searchQuery) {
      return searchQuery.StartsWith(SequencePointSearchPrefix);
    }
  }
}
