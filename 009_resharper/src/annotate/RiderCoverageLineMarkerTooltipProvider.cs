/*
 * For each markup adapter that has the tooltip extension, sets a handler that resolves a
 * highlighter id and returns that highlighter's document-markup tooltip as HTML. The result is
 * always successful, so the client receives a tooltip model even when nothing can be shown.
 */
using JetBrains.Collections.Viewable;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.Rd.Tasks;
using JetBrains.ReSharper.Host.Features.Daemon;
using JetBrains.Rider.Model;
using JetBrains.TextControl.DocumentMarkup;
using JetBrains.UI.RichText;
using JetBrains.Util;

namespace JetBrains.velriRo.RiderPlugin.Backend.Highlighting.LineMarkers
{
  [SolutionComponent]
  internal class RiderCoverageLineMarkerTooltipProvider
  {
    private static readonly Key<TooltipProviderModel> ourMarkupExtensionKey =
      new Key<TooltipProviderModel>("DOT_COVER_TOOLTIP_PROVIDER_KEY");

    public RiderCoverageLineMarkerTooltipProvider(Lifetime lifetime, RiderMarkupHost riderMarkupHost)
    {
      riderMarkupHost.MarkupAdapters.View(lifetime, (adapterLifetime, adapter) =>
      {
        var markupExtension = adapter.GetExtension(ourMarkupExtensionKey);
        markupExtension?.GetTooltip.Set((lt, id) =>
        {
          var hl = adapter.GetHighlighter(id);
          // An unknown id yields a tooltip model with null text rather than a faulted task.
          if (hl == null)
          {
            return RdTask<TooltipModel>.Successful(
              new HtmlStringTooltipModel(null, null));
          }
          return RdTask<TooltipModel>.Successful(
            new HtmlStringTooltipModel(hl.TryGetTooltip(HighlighterTooltipKind.DocumentMarkup).ToHtml(), null));
        });
      });
    }
  }
}
