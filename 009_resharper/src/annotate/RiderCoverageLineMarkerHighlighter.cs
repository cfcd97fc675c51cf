/*
 * Defines a highlighter that carries coverage display data for one document range, and a model
 * creator that turns such highlighters into RdVelriRoLineMarkerModel objects for the host. The
 * highlighter takes its document and range from a range marker on each access, so the reported
 * range follows the marker. Its attributes are looked up in the registry by AttributeId only when
 * requested. The creator accepts only this highlighter type and builds a model only when the shift
 * is zero.
 */
namespace JetBrains.velriRo.RiderPlugin.Backend.Highlighting.LineMarkers
{
  using TextControl.DocumentMarkup;
  using ProjectModel;
  using TextControl.Data;
  using DocumentModel;
  using Rider.Model;
  using Util;
  using UI.RichText;
  using ReSharper.Host.Features.Daemon;
  using Ide.Core.DocumentsMarkup.Model.Interface;
  using System.Collections.Generic;

  internal class RiderCoverageLineMarkerHighlighter : IHighlighter, IRangeable
  {
    /// <summary>
    /// All instances share one key, taken from the class name.
    /// </summary>
    private const string HighlighterKey = nameof(RiderCoverageLineMarkerHighlighter);

    private readonly IHighlightingAttributeRegistry myHighlightingAttributeRegistry;
    private readonly IRangeMarker myRangeMarker;

    public RiderCoverageLineMarkerHighlighter(IHighlightingAttributeRegistry highlightingAttributeRegistry, IRangeMarker rangeMarker)
    {
      myHighlightingAttributeRegistry = highlightingAttributeRegistry;
      myRangeMarker = rangeMarker;
    }

    public IDocument Document => myRangeMarker.Document;
    /// <summary>
    /// Read from the marker on each access rather than stored, so it reflects the marker's current
    /// range.
    /// </summary>
    public TextRange Range => myRangeMarker.DocumentRange.TextRange;
    public string AttributeId { get; set; }
    public RichTextBlock RichTextToolTip { get; set; }
    public RdVelriRoLineMarkerShape LineMarkerShape { get; set; }
    public bool Faded { get; set; }
    public IEnumerable<IStatementCoverageDetails> StatementsCoverageDetails { get; set; }

    public bool IsValid => true;

    /// <summary>
    /// A null AttributeId gives HighlighterAttributes.UNDEFINED without a registry lookup.
    /// </summary>
    public HighlighterAttributes Attributes => AttributeId != null
      ? myHighlightingAttributeRegistry.GetAttributes(AttributeId)
      : HighlighterAttributes.UNDEFINED;

    public override string ToString()
    {
      return $"[Range={Range}, AttributeId={AttributeId}, Faded={Faded}]";
    }

    public string Key => HighlighterKey;

    public int Layer => 7000;
    public AreaType AreaType => AreaType.EXACT_RANGE;
    public ErrorStripeAttributes ErrorStripeAttributes => ErrorStripeAttributes.DoNotShow;

    /// <summary>
    /// Returns the same tooltip whatever kind of tooltip is requested.
    /// </summary>
    RichTextBlock IHighlighter.TryGetTooltip(HighlighterTooltipKind where)
    {
      return RichTextToolTip;
    }

    public object UserData { get; set; }
    IGutterMarkType IHighlighter.GutterMarkType => null;
    public IIntraTextAdornmentDataModel IntraTextAdornmentDataModel => null;
  }

  [SolutionComponent]
  internal class RiderCoverageLineMarkerModelCreator : IRiderHighlighterModelCreator
  {
    public bool Accept(IHighlighter highlighter)
    {
      return highlighter is RiderCoverageLineMarkerHighlighter;
    }

    public int Priority => HighlighterModelCreatorPriorities.LINE_MARKERS + 1;

    public HighlighterModel CreateModel(long id, DocumentVersion documentVersion, IHighlighter highlighter, int shift)
    {
      var lineMarkerHighlighter = highlighter as RiderCoverageLineMarkerHighlighter;
      // Reached only when the caller skipped Accept or ignored its answer.
      if (lineMarkerHighlighter == null)
        throw new System.ApplicationException("Incorrect highlighter type");

      // A nonzero shift produces no model, so only the unshifted highlighter is sent.
      if (shift != 0)
        return null;

      // AttributeId is passed twice, once for the marker and once as the model's attribute id, and
      // the offsets are taken from the marker's current range.
      return new RdVelriRoLineMarkerModel(lineMarkerHighlighter.AttributeId, lineMarkerHighlighter.LineMarkerShape,
        lineMarkerHighlighter.Faded, 0, true, documentVersion, false, false, false, null,
        id, lineMarkerHighlighter.AttributeId, lineMarkerHighlighter.Range.StartOffset, lineMarkerHighlighter.Range.EndOffset);
    }
  }
}
