/*
 * Marks a document range tied to a set of sequence points and carries the actions that work on
 * them. Both the range and the validity come from the range marker, so the highlight follows edits
 * to the document and drops out once the marker is invalid. Quick fixes read the suppress-actions
 * generator from it. The find-issues callback is wrapped so that callers invoke it with no
 * arguments.
 */
using System;
using DPA.Plugin.Implementation.Highlightings;
using JetBrains.DocumentModel;
using JetBrains.ReSharper.Feature.Services.Daemon;
using JetBrains.Util;
using System.Collections.Generic;
using System.Linq;
using DPA.Plugin.Model.Id;

namespace DPA.Plugin.PsiComponents
{
    [StaticSeverityHighlighting(Severity.INFO, typeof(DpaErrors), OverlapResolve = OverlapResolveKind.BORROWED_COLOR, ToolTipFormatString = "ToolTipFormatString")]
    public class SequencePointsHighlighting : IHighlighting
    {
        public string ToolTip => "Tooltip";

        public string ErrorStripeToolTip => "ErrorStripeToolTip";

        public IRangeMarker Marker { get; }
        public SuppressActionsGenerator ActionsGenerator { get; }

        public Action ReanalyzeAction { get; }
        public Action FindIssuesAction { get; }

        public List<SequencePointInfo> SequencePoints { get; }

        public SequencePointsHighlighting(List<SequencePointInfo> sequencePoints, IRangeMarker marker,
            Action reanalyzeAction, Action<IEnumerable<SequencePointId>> findIssuesAction,
            SuppressActionsGenerator suppressActionsGenerator)
        {
            Marker = marker;
            SequencePoints = sequencePoints;
            ActionsGenerator = suppressActionsGenerator;
            ReanalyzeAction = reanalyzeAction;
            // The ids are selected when the action runs, not here, so the callback sees the list's
            // contents at that moment.
            FindIssuesAction = () => findIssuesAction(sequencePoints.Select(sp => sp.SequencePoint.Id));
        }

        public bool IsValid()
        {
            return Marker.IsValid;
        }

        public DocumentRange CalculateRange()
        {
            return Marker.DocumentRange;
        }

        public override string ToString()
        {
            return $"Marker {Marker.DocumentRange}, SPs ({SequencePoints.AggregateString(", ")})";
        }
    }
}
