/*
 * Background color of the issue frame for the dark theme, used by the highlighter registration in
 * HighlighterIds.
 */
namespace DPA.Plugin.Highlighters {
  public static class HighlighterColorsDark {
    public const string IssueFrame = "#5B4739";
  }
}
