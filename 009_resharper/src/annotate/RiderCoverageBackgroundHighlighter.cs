/*
 * Supplies a minimal highlighter for coverage background colouring over a text range. Document and
 * range are read from the range marker on every access, so they follow the marker rather than a
 * stored copy. Attributes are looked up by AttributeId in the registry each time, falling back to
 * UNDEFINED when no id is set. The highlighter always reports itself valid, covers its exact range
 * and shows no error stripe, tooltip, gutter mark or adornment.
 */
using JetBrains.DocumentModel;
using JetBrains.TextControl.Data;
using JetBrains.TextControl.DocumentMarkup;
using JetBrains.UI.RichText;
using JetBrains.Util;

namespace JetBrains.velriRo.RiderPlugin.Backend.Highlighting.Background
{
  internal class RiderCoverageBackgroundHighlighter : IHighlighter, IRangeable
  {
    private const string HighlighterKey = "RiderCoverageBackgroundHighlighter";
    private readonly IHighlightingAttributeRegistry myHighlightingAttributeRegistry;
    private readonly IRangeMarker myRangeMarker;

    public RiderCoverageBackgroundHighlighter(IHighlightingAttributeRegistry highlightingAttributeRegistry,
      IRangeMarker rangeMarker)
    {
      myHighlightingAttributeRegistry = highlightingAttributeRegistry;
      myRangeMarker = rangeMarker;
    }

    public string AttributeId { get; set; }
    public int Layer { get; set; }
    public IDocument Document => myRangeMarker.Document;
    public bool IsValid => true;
    public TextRange Range => myRangeMarker.DocumentRange.TextRange;

    /// <summary>
    /// Because the lookup happens on each read, changing AttributeId after construction changes the
    /// colouring without rebuilding the highlighter.
    /// </summary>
    public HighlighterAttributes Attributes => AttributeId != null
      ? myHighlightingAttributeRegistry.GetAttributes(AttributeId)
      : HighlighterAttributes.UNDEFINED;

    public string Key => HighlighterKey;
    public AreaType AreaType => AreaType.EXACT_RANGE;
    public ErrorStripeAttributes ErrorStripeAttributes => ErrorStripeAttributes.DoNotShow;
    RichTextBlock IHighlighter.TryGetTooltip(HighlighterTooltipKind where) => null;
    IGutterMarkType IHighlighter.GutterMarkType => null;

    public override string ToString()
    {
      return $"[Range={Range}, AttributeId={AttributeId}, Layer={Layer}]";
    }

    public object UserData { get; set; }
    public IIntraTextAdornmentDataModel IntraTextAdornmentDataModel => null;
  }
}
