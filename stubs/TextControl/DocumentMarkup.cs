// Stand-in for the platform's document markup (JetBrains.TextControl.DocumentMarkup): the names under which a plug-in's
// highlighter attributes appear in the settings and in Rider's color scheme; a document's markup, whose highlighters
// follow the document's edits and give their tooltips.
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

  public enum HighlighterTooltipKind { DocumentMarkup, TextEditor, Breakpoint }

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

namespace JetBrains.TextControl.DocumentMarkup
{
  using System;
  using System.Collections.Generic;
  using System.Runtime.CompilerServices;
  using JetBrains.DocumentModel;
  using JetBrains.TextControl.Data;
  using JetBrains.UI.RichText;
  using JetBrains.Util;

  public interface IHighlighterTooltipProvider
  {
    RichTextBlock TryGetTooltip(IHighlighter highlighter, HighlighterTooltipKind where);
  }

  public enum HighlighterGroupPriority { RUNTIME_ERROR }

  public enum EffectType { LOWER_BORDER }

  /// <summary>Registers a group of highlighter attributes (what the settings and the color scheme list).</summary>
  [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
  public sealed class RegisterHighlighterGroupAttribute : Attribute
  {
    public RegisterHighlighterGroupAttribute(string id, string presentableName) { Id = id; }

    public string Id { get; }
    public HighlighterGroupPriority Layer { get; set; }
    public Type RiderNamesProviderType { get; set; }
  }

  /// <summary>Registers a highlighter attribute: its effect and colors.</summary>
  [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
  public sealed class RegisterHighlighterAttribute : Attribute
  {
    public RegisterHighlighterAttribute(string id) { Id = id; }

    public string Id { get; }
    public EffectType EffectType { get; set; }
    public string BackgroundColor { get; set; }
    public string DarkBackgroundColor { get; set; }
    public bool TransmitUpdates { get; set; }
  }

  /// <summary>The highlighters on a document.</summary>
  public interface IDocumentMarkup
  {
    IDocument Document { get; }
    IEnumerable<IHighlighter> GetHighlightersEnumerable(string key);
    /// <summary>The highlighters whose range meets the range.</summary>
    IEnumerable<IHighlighter> GetHighlightersOver(TextRange range);
    IHighlighter AddHighlighterRegistered(string key, TextRange range, AreaType areaType, int layer, string attributeId,
      ErrorStripeAttributes errorStripeAttributes, IHighlighterTooltipProvider tooltipProvider, IIntraTextAdornmentDataModel adornment,
      IUserDataHolder userData);
    void RemoveHighlighter(IHighlighter highlighter);
  }

  public interface IDocumentMarkupManager
  {
    IDocumentMarkup GetMarkupModel(IDocument document);
  }

  [JetBrains.Application.ShellComponent]
  public class DocumentMarkupManager : IDocumentMarkupManager
  {
    private readonly ConditionalWeakTable<IDocument, DocumentMarkup> myMarkups = new ConditionalWeakTable<IDocument, DocumentMarkup>();

    public IDocumentMarkup GetMarkupModel(IDocument document) => myMarkups.GetValue(document, d => new DocumentMarkup(d));

    private sealed class DocumentMarkup : IDocumentMarkup
    {
      private readonly List<IHighlighter> myHighlighters = new List<IHighlighter>();

      public DocumentMarkup(IDocument document) { Document = document; }

      public IDocument Document { get; }

      public IEnumerable<IHighlighter> GetHighlightersEnumerable(string key)
      {
        lock (myHighlighters) return myHighlighters.Where(highlighter => highlighter.Key == key).ToList();
      }

      public IEnumerable<IHighlighter> GetHighlightersOver(TextRange range)
      {
        lock (myHighlighters)
          return myHighlighters.Where(highlighter => highlighter.Range.StartOffset <= range.EndOffset && range.StartOffset <= highlighter.Range.EndOffset).ToList();
      }

      public IHighlighter AddHighlighterRegistered(string key, TextRange range, AreaType areaType, int layer, string attributeId,
        ErrorStripeAttributes errorStripeAttributes, IHighlighterTooltipProvider tooltipProvider, IIntraTextAdornmentDataModel adornment,
        IUserDataHolder userData)
      {
        var highlighter = new Highlighter(Document.CreateRangeMarker(range), key, areaType, layer, new HighlighterAttributes(attributeId),
          errorStripeAttributes, tooltipProvider, adornment);
        lock (myHighlighters) myHighlighters.Add(highlighter);
        return highlighter;
      }

      public void RemoveHighlighter(IHighlighter highlighter)
      {
        lock (myHighlighters) myHighlighters.Remove(highlighter);
      }
    }

    private sealed class Highlighter : IHighlighter
    {
      private readonly IRangeMarker myMarker;
      private readonly IHighlighterTooltipProvider myTooltipProvider;

      public Highlighter(IRangeMarker marker, string key, AreaType areaType, int layer, HighlighterAttributes attributes,
        ErrorStripeAttributes errorStripeAttributes, IHighlighterTooltipProvider tooltipProvider, IIntraTextAdornmentDataModel adornment)
      {
        myMarker = marker;
        Key = key;
        AreaType = areaType;
        Layer = layer;
        Attributes = attributes;
        ErrorStripeAttributes = errorStripeAttributes;
        myTooltipProvider = tooltipProvider;
        IntraTextAdornmentDataModel = adornment;
      }

      public IDocument Document => myMarker.Document;
      public TextRange Range => myMarker.Range;
      public bool IsValid => myMarker.IsValid;
      public HighlighterAttributes Attributes { get; }
      public string Key { get; }
      public int Layer { get; }
      public AreaType AreaType { get; }
      public ErrorStripeAttributes ErrorStripeAttributes { get; }
      public IGutterMarkType GutterMarkType => null;
      public object UserData { get; set; }
      public IIntraTextAdornmentDataModel IntraTextAdornmentDataModel { get; }

      public RichTextBlock TryGetTooltip(HighlighterTooltipKind where) => myTooltipProvider?.TryGetTooltip(this, where);

      public override string ToString() => $"{Key} {Range}";
    }
  }
}
