/*
 * Maps an offset in an open document to a SourceCodeInfo. It resolves the document's PSI source
 * file, then the PSI file covering that offset, then the tree node at the offset, and passes that
 * node to PsiSourceCodeInfoFactory. If any of these steps finds nothing, the result is null.
 */
using JetBrains.Application.Threading;
using JetBrains.DocumentModel;
using JetBrains.velriRo.Ide.Core.SourceCodeMapping.Model.Interface;
using JetBrains.velriRo.Ide.Core.SourceCodeMapping.Model.Psi;
using JetBrains.velriRo.Workspace.Contract.SourceCodeMapping;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Psi;
using JetBrains.ReSharper.Psi.Files;
using JetBrains.ReSharper.Psi.Tree;

namespace JetBrains.velriRo.Ide.Core.SourceCodeMapping.Model
{
  [SolutionComponent]
  internal class DocumentSourceCodeInfoBuilder : IDocumentSourceCodeInfoBuilder
  {
    private readonly ISolution mySolution;
    private readonly IShellLocks myShellLocks;

    public DocumentSourceCodeInfoBuilder(ISolution solution, IShellLocks shellLocks)
    {
      mySolution = solution;
      myShellLocks = shellLocks;
    }

    public SourceCodeInfo TryGetSourceCodeInfoByDocumentOffset(DocumentOffset documentOffset)
    {
      // This only asserts that documents are committed; it does not commit them. Callers must
      // commit first, or the PSI tree could lag behind the document text and the offset would hit
      // stale nodes.
      mySolution.GetPsiServices().Files.AssertAllDocumentAreCommitted(null);
      var psiSourceFile = documentOffset.Document.GetPsiSourceFile(mySolution);
      if (psiSourceFile == null)
        return null;

      var documentRange = new DocumentRange(documentOffset.Document, documentOffset.Offset);
      var file = psiSourceFile.GetPsiFile<KnownLanguage>(documentRange);
      if (file == null)
        return null;

      // The document offset is translated into tree coordinates because the PSI file's text need
      // not line up one-to-one with the document.
      var treeTextRange = file.Translate(documentRange);
      var treeNode = file.FindNodeAt(treeTextRange);
      if (treeNode != null)
        return PsiSourceCodeInfoFactory.CreateSourceCodeInfoByTreeNode(treeNode);

      return null;
    }
  }
}
