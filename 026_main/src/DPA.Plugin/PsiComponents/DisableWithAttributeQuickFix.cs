/*
 * Offers the suppress actions for a sequence-points highlighting as a quick fix. The fix holds the
 * highlighting it was built for, and its bulb items come from that highlighting's own actions
 * generator. It is offered only while the highlighting's range marker is still valid, so it
 * disappears once the marked text is gone.
 */
using System.Collections.Generic;
using JetBrains.ReSharper.Feature.Services.Intentions;
using JetBrains.ReSharper.Feature.Services.QuickFixes;
using JetBrains.Util;

namespace DPA.Plugin.PsiComponents
{
    [QuickFix]
    public class DisableWithAttributeQuickFix : IQuickFix
    {
        private readonly SequencePointsHighlighting mySequencePointsHighlighting;

        public DisableWithAttributeQuickFix(SequencePointsHighlighting sequencePointsHighlighting)
        {
            mySequencePointsHighlighting = sequencePointsHighlighting;
        }


        public IEnumerable<IntentionAction> CreateBulbItems()
        {
            var suppressActionsGenerator = mySequencePointsHighlighting.ActionsGenerator;
            return suppressActionsGenerator.Generate(mySequencePointsHighlighting);
        }

        public bool IsAvailable(IUserDataHolder cache)
        {
            return mySequencePointsHighlighting.Marker.IsValid;
        }
    }
}
