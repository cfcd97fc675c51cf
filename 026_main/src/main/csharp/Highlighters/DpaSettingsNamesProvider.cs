using JetBrains.TextControl.DocumentMarkup;

namespace DPA.Plugin.Highlighters {
  // The names of DPA's highlighter attributes in the settings and in Rider's color scheme.
  internal class DpaSettingsNamesProvider : PrefixBasedSettingsNamesProvider {
    public DpaSettingsNamesProvider()
      : base(HighlighterIds.GroupPrefix, HighlighterIds.GroupPrefix + " Highlighter") {
    }
  }
}
