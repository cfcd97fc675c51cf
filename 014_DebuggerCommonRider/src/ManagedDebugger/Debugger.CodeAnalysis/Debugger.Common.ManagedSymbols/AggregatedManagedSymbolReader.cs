/*
 * Presents several symbol readers as one, asking them in list order. Single lookups return the
 * first non-null result, GetDocuments merges the readers' documents with one per Url, and an
 * edit-and-continue delta is offered to the readers in turn.
 */
using System.Collections.Generic;
using System.Linq;
using Debugger.Common.EnC;
using Debugger.Common.PathResolution;
using JetBrains.Util;
using Microsoft.DiaSymReader;

namespace Debugger.Common.ManagedSymbols {
  public class AggregatedManagedSymbolReader : IManagedSymbolReader {
    private readonly IReadOnlyList<IManagedSymbolReader> myReaders;

    public SymbolsType SymbolsType { get; }
    public IPathResolutionManager PathResolutionManager { get; }
    
    public AggregatedManagedSymbolReader(IPathResolutionManager pathResolutionManager, IReadOnlyList<IManagedSymbolReader> readers) {
      // Last() throws on an empty list, so at least one reader is required, and the last reader
      // decides the reported symbol format.
      SymbolsType = readers.Last().SymbolsType;
      PathResolutionManager = pathResolutionManager;
      myReaders = readers;
    }

    public IManagedSymbolMethod GetMethod(uint token) {
      return myReaders.Select(reader => reader.GetMethod(token)).FirstNotNull();
    }

    public IManagedSymbolDocument GetDocument(ISymbolUrl url) {
      return myReaders.Select(reader => reader.GetDocument(url)).FirstNotNull();
    }

    public IManagedSymbolDocument GetDocument(IUserDebugPath userPath) {
      return myReaders.Select(reader => reader.GetDocument(userPath)).FirstNotNull();
    }

    public IReadOnlyList<IManagedSymbolDocument> GetDocuments() {
      return myReaders.SelectMany(reader => reader.GetDocuments()).Distinct(x => x.Url).ToList();
    }

    public T TryGetUnmanagedReader<T>() where T : class, ISymUnmanagedReader {
      return myReaders.Select(reader => reader.TryGetUnmanagedReader<T>()).FirstNotNull();
    }

    public bool TryUpdateReader(EnCDelta enCDelta) {
      // Any stops at the first reader that returns true, so readers after it are not given the
      // delta.
      return myReaders.Any(reader => reader.TryUpdateReader(enCDelta));
    }
  }
}
