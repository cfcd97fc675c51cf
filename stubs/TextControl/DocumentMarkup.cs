// Stand-in for the platform's document markup (JetBrains.TextControl.DocumentMarkup): the names under which a plug-in's
// highlighter attributes appear in the settings and in Rider's color scheme.
using System.Linq;
using System.Text;

namespace JetBrains.TextControl.DocumentMarkup
{
  public class PrefixBasedSettingsNamesProvider
  {
    private readonly string myPresentablePrefix;
    private readonly string myIdPrefix;

    public PrefixBasedSettingsNamesProvider(string presentablePrefix, string idPrefix)
    {
      myPresentablePrefix = presentablePrefix;
      myIdPrefix = idPrefix;
    }

    /// <summary>The attribute's id without the prefix, as words ("DOT_COVER_COVERED" gives "Covered").</summary>
    public string GetPresentableName(string attributeId)
    {
      var name = attributeId.StartsWith(myIdPrefix) ? attributeId.Substring(myIdPrefix.Length) : attributeId;
      return string.Join(" ", name.Split('_').Where(w => w.Length > 0).Select(w => w.Substring(0, 1) + w.Substring(1).ToLowerInvariant()));
    }

    public virtual string GetExternalName(string attributeId) => myPresentablePrefix + "." + GetPresentableName(attributeId);
  }

  public static class RiderDefaultHighlighterNamesProvider
  {
    /// <summary>"Covered Code" gives "COVERED_CODE".</summary>
    public static string ToUpperCaseDashSeparatedString(string name) =>
      string.Join("_", name.Split(' ').Where(w => w.Length > 0).Select(w => w.ToUpperInvariant()));
  }
}
