/*
 * Registers a DPA highlighter group at runtime-error priority. Within it, one issue-frame
 * highlighter is drawn as a lower border with light and dark background colors and is keyed by the
 * IssueFrame id string.
 */
using JetBrains.TextControl.DocumentMarkup;

namespace DPA.Plugin.Highlighters {
  [RegisterHighlighterGroup("DPA", "DPA", Layer = HighlighterGroupPriority.RUNTIME_ERROR, 
    RiderNamesProviderType = typeof(DpaSettingsNamesProvider))]
  [RegisterHighlighter(IssueFrame, EffectType = EffectType.LOWER_BORDER, 
    BackgroundColor = HighlighterColorsLight.IssueFrame, DarkBackgroundColor = HighlighterColorsDark.IssueFrame, TransmitUpdates = true)]
  public static class HighlighterIds {
    public const string GroupPrefix = "Dynamic Program Analysis";
    const string BaseCodeHighlighterId = "Dynamic Program Analysis Highlighter";

    /// <summary>
    /// The id is built from the private base id, so changing either string changes the registered
    /// highlighter id.
    /// </summary>
    public const string IssueFrame = BaseCodeHighlighterId + " (Issue frame)";
  }
}
