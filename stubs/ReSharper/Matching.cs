// Stand-in for ReSharper's identifier matcher (JetBrains.ReSharper.Psi.Util): a search text matched against names,
// strictly (the text as it is) or relaxed (case-insensitive, or by the humps of a camel-case name: "SoH" finds
// "SomeHandler").
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace JetBrains.ReSharper.Psi.Util
{
  public enum IdentifierMatchingStyle { Strict, Relaxed }

  public enum TypoCorrectionType { None }

  public sealed class IdentifierMatcher
  {
    private readonly string myPattern;
    private readonly IdentifierMatchingStyle myStyle;

    public IdentifierMatcher(string pattern, IdentifierMatchingStyle style, TypoCorrectionType typoCorrection) : this(pattern, style) { }

    public IdentifierMatcher(string pattern, IdentifierMatchingStyle style, bool allowTypos) : this(pattern, style) { }

    private IdentifierMatcher(string pattern, IdentifierMatchingStyle style)
    {
      myPattern = pattern;
      myStyle = style;
    }

    public bool Matches(string name)
    {
      if (string.IsNullOrEmpty(name)) return false;
      if (myStyle == IdentifierMatchingStyle.Strict) return name.Contains(myPattern);
      return name.IndexOf(myPattern, StringComparison.OrdinalIgnoreCase) >= 0 || MatchesHumps(name);
    }

    /// <summary>Each hump of the pattern (an upper-case letter and what follows it) starts a hump of the name, in order.</summary>
    private bool MatchesHumps(string name) =>
      Regex.IsMatch(name, string.Join("[^A-Z]*", Regex.Split(myPattern, "(?=[A-Z])").Where(hump => hump.Length > 0).Select(Regex.Escape)));
  }
}
