/*
 * Background color of the issue frame for the light theme, used by the highlighter registration in
 * HighlighterIds.
 */
namespace DPA.Plugin.Highlighters {
  public static class HighlighterColorsLight {
    public const string IssueFrame = "#FFE7D6";
  }
}
