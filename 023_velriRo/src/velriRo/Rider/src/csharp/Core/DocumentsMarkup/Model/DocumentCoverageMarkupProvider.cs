/*
 * Caches one DocumentCoverageMarkup per document and shares it among all callers. Each caller
 * passes a lifetime. The markup stays alive while any of those lifetimes is alive, and is disposed
 * when the last one ends. The markup is built from the document's file path, taken from its
 * project file or else from the document manager. Without a path, no markup is created.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application.Threading;
using JetBrains.DocumentManagers;
using JetBrains.DocumentModel;
using JetBrains.velriRo.Ide.Core.DocumentsMarkup.Model.Interface;
using JetBrains.velriRo.Ide.Core.Workspaces.Model.Interface;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.Util;
using JetBrains.Util.DataStructures;

namespace JetBrains.velriRo.Ide.Core.DocumentsMarkup.Model
{
  [SolutionComponent]
  internal class DocumentCoverageMarkupProvider : IDocumentCoverageMarkupProvider
  {
    private readonly DocumentManager myDocumentManager;
    private readonly IActiveWorkspaceTracker myActiveWorkspaceTracker;
    private readonly IDocumentStatementRangesBuilder myDocumentStatementRangesBuilder;
    private readonly IDocumentStatementsCoverageInfoBuilder myDocumentStatementsCoverageInfoBuilder;
    private readonly IShellLocks myShellLocks;

    /// <summary>
    /// Each entry is added together with its holder's lifetime, which ties the entry's removal to
    /// that lifetime.
    /// </summary>
    private readonly IDictionary<IDocument, DocumentMarkupHolder> myDocumentMarkups;

    public DocumentCoverageMarkupProvider(
      DocumentManager documentManager,
      IActiveWorkspaceTracker activeWorkspaceTracker,
      IDocumentStatementRangesBuilder documentStatementRangesBuilder,
      IDocumentStatementsCoverageInfoBuilder documentStatementsCoverageInfoBuilder,
      IShellLocks shellLocks)
    {
      myDocumentManager = documentManager;
      myActiveWorkspaceTracker = activeWorkspaceTracker;
      myDocumentStatementRangesBuilder = documentStatementRangesBuilder;
      myDocumentStatementsCoverageInfoBuilder = documentStatementsCoverageInfoBuilder;
      myShellLocks = shellLocks;

      myDocumentMarkups = new Dictionary<IDocument, DocumentMarkupHolder>();
    }

    public IDocumentCoverageMarkup? TryGetOrCreateCoverageMarkup(IDocument document, Lifetime lifetime)
    {
      // Only the first request for a document builds a markup; later ones reuse the cached holder.
      if (!myDocumentMarkups.TryGetValue(document, out var markupHolder))
      {
        FileSystemPath? filePath;
        // The project model is queried under the shell read lock.
        using (myShellLocks.UsingReadLock())
        {
          var projectFile = myDocumentManager.TryGetProjectFile(document);
          filePath = projectFile?.Location;
          // Documents outside the project model fall back to the document manager's file path.
          if (filePath.IsNullOrEmpty())
            filePath = myDocumentManager.TryGetDocumentFilePath(document);
        }

        // Without a file path, nothing is created or cached, and null is returned.
        if (filePath.IsNullOrEmpty())
          return null;

        var documentMarkup = new DocumentCoverageMarkup(document, filePath,
          myActiveWorkspaceTracker, myDocumentStatementRangesBuilder, myDocumentStatementsCoverageInfoBuilder,
          myShellLocks);

        markupHolder = new DocumentMarkupHolder(documentMarkup);
        myDocumentMarkups.Add(markupHolder.Lifetime, document, markupHolder);
      }

      // The caller's lifetime is registered on the new or existing holder before returning, which
      // keeps the markup alive for that caller.
      markupHolder.KeepDocumentMarkupAlive(lifetime);
      return markupHolder.DocumentMarkup;
    }

    /// <summary>
    /// Only returns an existing markup; it never creates one or extends its lifetime.
    /// </summary>
    public IDocumentCoverageMarkup? TryGetCoverageMarkup([NotNull] IDocument document)
    {
      if (!myDocumentMarkups.TryGetValue(document, out var markupHolder))
        return null;
      return markupHolder.DocumentMarkup;
    }

    /// <summary>
    /// Ref-counts a markup by the set of distinct caller lifetimes and terminates its own lifetime
    /// when that set empties.
    /// </summary>
    private class DocumentMarkupHolder
    {
      private readonly LifetimeDefinition myLifetimeDefinition;
      private readonly ISet<Lifetime> myDocumentMarkupLifetimes;

      public IDocumentCoverageMarkup? DocumentMarkup { get; private set; }

      public DocumentMarkupHolder(DocumentCoverageMarkup documentMarkup)
      {
        DocumentMarkup = documentMarkup;
        myLifetimeDefinition = Lifetime.Define();
        // On termination the markup is disposed and the reference is cleared, so DocumentMarkup
        // becomes null.
        myLifetimeDefinition.Lifetime.OnTermination(
          () =>
          {
            DocumentMarkup!.Dispose();
            DocumentMarkup = null;
          });
        myDocumentMarkupLifetimes = new JetHashSet<Lifetime>();
      }

      public Lifetime Lifetime => myLifetimeDefinition.Lifetime;

      public void KeepDocumentMarkupAlive(Lifetime lifetime)
      {
        // A lifetime already in the set is ignored, so each lifetime registers a single
        // termination callback.
        if (myDocumentMarkupLifetimes.Contains(lifetime))
          return;

        myDocumentMarkupLifetimes.Add(lifetime);
        lifetime.OnTermination(() =>
        {
          myDocumentMarkupLifetimes.Remove(lifetime);
          // Only the last live caller lifetime ending terminates the holder and disposes the
          // markup.
          if (myDocumentMarkupLifetimes.Count == 0)
            myLifetimeDefinition.Terminate();
        });
      }
    }
  }
}
