/*
 * Caches document checksums per document and algorithm id, computing missing ones through the
 * injected calculator. A change-manager subscription removes a document's entry whenever a
 * ProjectFileDocumentChange for it arrives, so the next request recomputes from current text. Both
 * lookup and eviction lock myCache, so they never interleave.
 */
using System;
using System.Collections.Generic;
using JetBrains.Application.changes;
using JetBrains.Application.Threading;
using JetBrains.Common.Ide.Core.DocumentsMarkup;
using JetBrains.DocumentManagers;
using JetBrains.DocumentManagers.impl;
using JetBrains.DocumentModel;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.Util;

namespace JetBrains.Common.Ide.Core.SolutionComponents.DocumentsMarkup
{
  [SolutionComponent]
  internal class DocumentChecksumsCache : IDocumentChecksumsCache
  {
    private readonly IDocumentChecksumsCalculator myDocumentChecksumsCalculator;
    private readonly IShellLocks myShellLocks;
    /// <summary>
    /// Maps each document to its checksums, keyed by algorithm id.
    /// </summary>
    private readonly WeakToStrongDictionary<IDocument, IDictionary<Guid, byte[]>> myCache;

    public DocumentChecksumsCache(
      Lifetime lifetime,
      IDocumentChecksumsCalculator documentChecksumsCalculator,
      ChangeManager changeManager,
      DocumentManager documentManager,
      IShellLocks shellLocks)
    {
      myDocumentChecksumsCalculator = documentChecksumsCalculator;
      myShellLocks = shellLocks;
      myCache = new WeakToStrongDictionary<IDocument, IDictionary<Guid, byte[]>>();
      
      // The subscription lasts as long as lifetime; change maps without a document change for
      // documentManager's provider are ignored.
      changeManager.Changed2.Advise(lifetime, args =>
      {
        var documentChange = args.ChangeMap.GetChange<ProjectFileDocumentChange>(documentManager.ChangeProvider);
        if (documentChange == null) return;
        lock (myCache)
        {
          myCache.Remove(documentChange.Document);
        }
      });
    }

    public byte[] GetOrCalculateChecksum(IDocument document, Guid algorithmId)
    {
      lock (myCache)
      {
        IDictionary<Guid, byte[]> checksumDict;
        // A document seen for the first time gets an empty inner dictionary, so each algorithm id
        // is then stored separately under it.
        if (!myCache.TryGetValue(document, out checksumDict))
        {
          checksumDict = new Dictionary<Guid, byte[]>();
          myCache[document] = checksumDict;
        }
        // The checksum is calculated while myCache is held.
        return checksumDict.GetOrCreateValue(
          algorithmId,
          myDocumentChecksumsCalculator.Checksum(document, algorithmId));
      }
    }
  }
}
