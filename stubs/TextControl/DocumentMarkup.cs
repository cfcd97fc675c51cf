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

namespace JetBrains.TextControl.Data
{
  /// <summary>Something on a range of a document.</summary>
  public interface IRangeable
  {
    JetBrains.DocumentModel.IDocument Document { get; }
    JetBrains.Util.TextRange Range { get; }
    bool IsValid { get; }
  }

  /// <summary>What an editor shows within the text at a highlighter (none here).</summary>
  public interface IIntraTextAdornmentDataModel { }
}

namespace JetBrains.TextControl.DocumentMarkup
{
  public enum AreaType { EXACT_RANGE, LINES_IN_RANGE }

  public enum HighlighterTooltipKind { DocumentMarkup, TextEditor }

  /// <summary>The mark of a highlighter in the error stripe.</summary>
  public sealed class ErrorStripeAttributes
  {
    public static readonly ErrorStripeAttributes DoNotShow = new ErrorStripeAttributes();
  }

  /// <summary>The gutter icon of a highlighter.</summary>
  public interface IGutterMarkType { }

  /// <summary>The look of a highlighter: the registered attribute of that id (the frontend's color scheme gives its colors).</summary>
  public sealed class HighlighterAttributes
  {
    public static readonly HighlighterAttributes UNDEFINED = new HighlighterAttributes(null);

    public HighlighterAttributes(string id) { Id = id; }

    public string Id { get; }

    public override string ToString() => Id ?? "<undefined>";
  }

  public interface IHighlightingAttributeRegistry
  {
    HighlighterAttributes GetAttributes(string attributeId);
  }

  [JetBrains.Application.ShellComponent]
  public class HighlightingAttributeRegistry : IHighlightingAttributeRegistry
  {
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, HighlighterAttributes> myAttributes =
      new System.Collections.Concurrent.ConcurrentDictionary<string, HighlighterAttributes>();

    public HighlighterAttributes GetAttributes(string attributeId) => myAttributes.GetOrAdd(attributeId, id => new HighlighterAttributes(id));
  }

  /// <summary>A mark on a range of a document: its look, layer, tooltip.</summary>
  public interface IHighlighter : JetBrains.TextControl.Data.IRangeable
  {
    HighlighterAttributes Attributes { get; }
    string Key { get; }
    int Layer { get; }
    AreaType AreaType { get; }
    ErrorStripeAttributes ErrorStripeAttributes { get; }
    JetBrains.UI.RichText.RichTextBlock TryGetTooltip(HighlighterTooltipKind where);
    IGutterMarkType GutterMarkType { get; }
    object UserData { get; set; }
    JetBrains.TextControl.Data.IIntraTextAdornmentDataModel IntraTextAdornmentDataModel { get; }
  }
}
