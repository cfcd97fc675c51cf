/*
 * Quick fix offered on a SequencePointsHighlighting that opens the memory allocation issues for
 * that spot. It copies the highlighting's range marker and find-issues action when built, stays
 * available while the marker is valid, and on execution just calls the stored action. Its bulb
 * item goes under the DPA root anchor without an icon.
 */
using JetBrains.Application.Progress;
using JetBrains.Application.UI.Controls.BulbMenu.Anchors;
using JetBrains.DocumentModel;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Feature.Services.Bulbs;
using JetBrains.ReSharper.Feature.Services.Intentions;
using JetBrains.ReSharper.Feature.Services.QuickFixes;
using JetBrains.TextControl;
using JetBrains.UI.Icons;
using JetBrains.Util;
using DPA.Plugin.Implementation.Highlightings;
using System;
using System.Collections.Generic;
using Tree = JetBrains.ReSharper.Psi.Tree.ITreeNode;

namespace DPA.Plugin.PsiComponents {

  [QuickFix]
  public class ShowRelatedIssues : QuickFixBase {
    private readonly IRangeMarker myMarker;
    private readonly Action myFindIssuesAction;

    public ShowRelatedIssues(SequencePointsHighlighting pointAndRange) {
      myMarker = pointAndRange.Marker;
      myFindIssuesAction = pointAndRange.FindIssuesAction;
    }


    public override string Text => "View memory allocation issues";

    protected override Action<ITextControl> ExecutePsiTransaction(ISolution solution, IProgressIndicator progress) {
      // Nothing is edited in the transaction; the returned delegate ignores the text control and
      // only invokes the action.
      return _ => myFindIssuesAction();
    }

    public override bool IsAvailable(IUserDataHolder cache) {
      return myMarker.IsValid;
    }

    public override IEnumerable<IntentionAction> CreateBulbItems() {
      return this.ToQuickFixIntentions(DpaQuickFixAnchors.RootAnchor, icon: null);
    }


  }
}
