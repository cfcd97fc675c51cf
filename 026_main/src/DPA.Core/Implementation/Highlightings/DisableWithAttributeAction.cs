/*
 * Quick-fix action that suppresses a finding by adding a SuppressMessage attribute to the class
 * member enclosing a highlighted range. ExecutePsiTransaction finds that member and checks that
 * the attribute type is available. It then builds the attribute from the check id, description and
 * optional message id and appends it. A failure makes no edit and shows a tooltip after the
 * transaction instead; on success the highlighting is reanalyzed.
 */
using System;
using DPA.Plugin.Model;
using DPA.Plugin.PsiComponents;
using JetBrains.Application.Progress;
using JetBrains.DocumentModel;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Feature.Services.Bulbs;
using JetBrains.ReSharper.Intentions.CSharp.DisableWarning;
using JetBrains.ReSharper.Psi;
using JetBrains.ReSharper.Psi.CSharp;
using JetBrains.ReSharper.Psi.CSharp.Tree;
using JetBrains.ReSharper.Psi.Files;
using JetBrains.ReSharper.Psi.Tree;
using JetBrains.TextControl;

namespace DPA.Plugin.Implementation.Highlightings
{
  public class DisableWithAttributeAction : BulbActionBase
  {
    private readonly string myCheckId;
    private readonly string myCheckDescription;
    private readonly SequencePointsHighlighting mySequencePointsHighlighting;
    private readonly string myMessageId;

    public DisableWithAttributeAction(String text, string checkId, string checkDescription,
      SequencePointsHighlighting sequencePointsHighlighting, string messageId = null)
    {
      myCheckId = checkId;
      myCheckDescription = checkDescription;
      mySequencePointsHighlighting = sequencePointsHighlighting;
      myMessageId = messageId;
      Text = text;
    }

    public override string Text { get; }

    /// <summary>
    /// Returns either a declaration or an error text, never both. The range is translated from
    /// document to tree coordinates, and the innermost class member declaration containing its
    /// start offset is taken, so the member may be of any kind, not only a method.
    /// </summary>
    private static (IClassMemberDeclaration, string?) FindContainingMethod(DocumentRange documentRange, ISolution solution)
    {
      var file = solution.GetPsiServices().Files
        .GetPsiFile<CSharpLanguage>(documentRange);

      if (file == null)
      {
        return (null, "Can't open file");
      }

      var range = file.Translate(documentRange);

      var nodeAt = file.GetContainingNodeAt<IClassMemberDeclaration>(range.StartOffset);
      if (nodeAt == null)
      {
        return (null, "Range is not inside class member declaration");
      }

      return (nodeAt, null);
    }

    protected override Action<ITextControl> ExecutePsiTransaction(ISolution solution, IProgressIndicator progress)
    {
      var (methodDeclaration, error) = FindContainingMethod(mySequencePointsHighlighting.Marker.DocumentRange, solution);
      if (error != null)
      {
        // Errors are reported through the returned post-transaction action, so the tooltip appears
        // once a text control is available and no tree change is made.
        return textControl =>
        {
          ShowTooltip(textControl, error);
        };
      }

      var suppressMessageAttribute = DisableBySuppressMessageHelper.FindSuppressMessageAttribute(methodDeclaration);
      if (suppressMessageAttribute == null)
      {
        return textControl =>
        {
          ShowTooltip(textControl, "SuppressMessageAttribute is not supported in this project");
        };
      }

      var factory = CSharpElementFactory.GetInstance(methodDeclaration);
      var attribute = CreateSuppressAttribute(factory, suppressMessageAttribute);

      DisableBySuppressMessageHelper.AppendAttribute(factory, methodDeclaration, attribute);
      
      // Reanalysis runs after the transaction, so it sees the added attribute.
      return _ =>
      {
        mySequencePointsHighlighting.ReanalyzeAction();
      };
    }

    private IAttribute CreateSuppressAttribute(CSharpElementFactory factory, ITypeElement suppressAttributeType)
    {
      // Justification text; e.g. check DPA0003 gives "DPA0003: Excessive memory allocations in
      // LOH".
      var suppressionCause = $"{myCheckId}: {myCheckDescription}";

      return DisableBySuppressMessageHelper.CreateSuppressAttribute(factory,
        suppressAttributeType, suppressionCause, CodebaseFilterService.DpaCategory, myMessageId);
    }
  }
}
