/*
 * Gives symbol readers shared caches. GetMethod and GetDocument by url fill thread-safe
 * dictionaries through the subclass's Impl methods on a miss, while the document list and the
 * native reader pass straight through. Document names given to the constructor become urls grouped
 * by short name, so a lookup by user path checks only the urls with that path's short name. Reset
 * empties both caches and leaves the short-name map as it was.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Debugger.Common.EnC;
using Debugger.Common.PathResolution;
using JetBrains.Annotations;
using JetBrains.Lifetimes;
using JetBrains.Util;
using Microsoft.DiaSymReader;

namespace Debugger.Common.ManagedSymbols.PdbSymbols;

/// <summary>A symbol reader that keeps the methods and documents it has read until <see cref="Reset"/>.</summary>
public abstract class ManagedSymbolReaderBase : IManagedSymbolReader
{
  private readonly ConcurrentDictionary<uint, IManagedSymbolMethod> myMethods = new();
  /// <summary>
  /// Urls are keyed by SymbolUrlEqualityComparer, not by reference.
  /// </summary>
  private readonly ConcurrentDictionary<ISymbolUrl, IManagedSymbolDocument> myDocuments = new(SymbolUrlEqualityComparer.Instance);
  private readonly OneToSetMap<ShortName, IManagedSymbolUrl> myUrls = new(ShortName.EqualityComparer.Instance);

  public ILogger Logger { get; }
  public IPathResolutionManager PathResolutionManager { get; }
  [CanBeNull] public ISymbolModuleInfo ModuleInfo { get; }
  public Lifetime Lifetime { get; }
  public SymbolsType SymbolsType { get; }

  protected ManagedSymbolReaderBase([NotNull] ILogger logger, [NotNull] IEnumerable<string> documentNames, [NotNull] IPathResolutionManager pathResolutionManager,
    [CanBeNull] ISymbolModuleInfo moduleInfo, Lifetime lifetime, SymbolsType symbolsType)
  {
    Logger = logger;
    PathResolutionManager = pathResolutionManager;
    ModuleInfo = moduleInfo;
    Lifetime = lifetime;
    SymbolsType = symbolsType;
    foreach (var url in documentNames.Select(name => pathResolutionManager.CreateManagedSymbolUrlFrom(name, moduleInfo)))
      myUrls.Add(url.ShortName, url);
  }

  /// <summary>
  /// A null result is stored too, so a missing method is not looked up again until Reset. Under
  /// concurrent first calls, GetMethodImpl may run more than once for a token, but only one result
  /// is kept.
  /// </summary>
  public IManagedSymbolMethod GetMethod(uint token) => myMethods.GetOrAdd(token, GetMethodImpl);

  public IManagedSymbolDocument GetDocument(ISymbolUrl url) => myDocuments.GetOrAdd(url, GetDocumentImpl);

  /// <summary>The document whose url the user's path matches (see <see cref="IUserDebugPath.Match(ISymbolUrl)"/>).</summary>
  public IManagedSymbolDocument GetDocument(IUserDebugPath userPath)
  {
    // Of the urls sharing the path's short name, those the path matches are looked up in turn
    // through the cache, and the first that yields a document is returned.
    return myUrls[userPath.ShortName].Where(userPath.Match).Select(GetDocument).FirstNotNull();
  }

  public IReadOnlyList<IManagedSymbolDocument> GetDocuments() => GetDocumentsImpl();

  public T TryGetUnmanagedReader<T>() where T : class, ISymUnmanagedReader => TryGetUnmanagedReaderImpl<T>();

  public virtual bool TryUpdateReader(EnCDelta enCDelta) => false;

  /// <summary>Forgets what was read, after the symbols changed.</summary>
  protected virtual void Reset()
  {
    myMethods.Clear();
    myDocuments.Clear();
  }

  [CanBeNull] protected abstract IManagedSymbolDocument GetDocumentImpl(ISymbolUrl url);
  [CanBeNull] protected abstract IManagedSymbolMethod GetMethodImpl(uint token);
  protected abstract IReadOnlyList<IManagedSymbolDocument> GetDocumentsImpl();
  [CanBeNull] protected abstract T TryGetUnmanagedReaderImpl<T>() where T : class, ISymUnmanagedReader;
}

public abstract class ManagedSequencePoint : IManagedSequencePoint
{
  public abstract int Offset { get; }
  public abstract int StartLine { get; }
  public abstract int StartColumn { get; }
  public abstract int EndLine { get; }
  public abstract int EndColumn { get; }
  public abstract bool IsHidden { get; }
  public abstract IManagedSymbolDocument Document { get; }

  public override string ToString() => IsHidden ? $"IL_{Offset:X4}: hidden" : $"IL_{Offset:X4}: ({StartLine},{StartColumn})-({EndLine},{EndColumn})";
}
