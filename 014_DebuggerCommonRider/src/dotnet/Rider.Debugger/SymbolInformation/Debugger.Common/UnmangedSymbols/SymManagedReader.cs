/*
 * Wraps a native DiaSymReader (ISymUnmanagedReader5) as a managed symbol reader. Its documents,
 * methods and scopes become SymManaged* objects that call back into this reader for lookups.
 * Documents are cached by name and by method token, and Reset clears those caches, while the
 * per-token line offsets survive Reset. An Edit and Continue delta first shifts the line offsets
 * of methods whose source lines moved, then applies the delta PDB to the native reader. When the
 * native reader cannot list a method's documents, a lazily built fallback reader is asked instead.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Debugger.Common.EnC;
using Debugger.Common.ManagedSymbols.PdbSymbols;
using Debugger.Common.PathResolution;
using Debugger.Common.SymReaders;
using Debugger.Common.Utils;
using JetBrains.Annotations;
using JetBrains.Diagnostics;
using JetBrains.Lifetimes;
using JetBrains.Metadata.Debug.Pdb;
using JetBrains.Metadata.Utils.PE.Directories;
using JetBrains.Util;
using JetBrains.Util.DataStructures;
using JetBrains.Util.Interop;
using JetBrains.Util.Logging;
using Microsoft.DiaSymReader;

namespace Debugger.Common.ManagedSymbols.UnmangedSymbols;

public class SymManagedReader: ManagedSymbolReaderBase
{
  private readonly ISymUnmanagedReader5 myReader;
  [CanBeNull]
  private IReadOnlyList<IManagedSymbolDocument> myDocuments;
  /// <summary>
  /// Built on first use; it holds null if the factory threw, and that null is kept for later calls.
  /// </summary>
  private readonly Lazy<IManagedSymbolReader> myLazyFallBackReader;
  /// <summary>
  /// Documents per method token, filled on first request by ReadDocumentsForMethod; empty lists
  /// from failed reads are cached as well.
  /// </summary>
  private readonly ConcurrentDictionary<uint, IReadOnlyList<IManagedSymbolDocument>> myDocumentsInMethods = new();
  /// <summary>
  /// Line shift per method token, written by TryUpdateReader; a token with no entry reads as 0.
  /// Reset does not clear it, so shifts carry over to the objects built after an update.
  /// </summary>
  private readonly Dictionary<uint, int> myMethodToLineOffset = new();
  /// <summary>
  /// Keyed case-insensitively, so names that differ only in letter case share one
  /// SymManagedDocument.
  /// </summary>
  private readonly ConcurrentDictionary<string, SymManagedDocument> myNameToDocuments
    = new(StringComparer.InvariantCultureIgnoreCase);
  public DebugInfoType Type { get; }
  public bool EncApplied { get; private set; }

  private SymManagedReader([NotNull] ISymUnmanagedReader5 reader, [NotNull] IPathResolutionManager pathResolutionManager, DebugInfoType type, Lazy<IManagedSymbolReader> lazyFallBackReader, IEnumerable<string> documentNames, Lifetime lifetime, ILogger logger, ISymbolModuleInfo moduleInfo)
    : base(logger, documentNames, pathResolutionManager, moduleInfo, lifetime, type == DebugInfoType.DebugInfo_Pdb ? SymbolsType.WindowsPdb : SymbolsType.PortablePdb)
  {
    myReader = reader;
    Type = type;
    myLazyFallBackReader = lazyFallBackReader;
  }

  [NotNull]
  public static SymManagedReader Create([NotNull] ISymUnmanagedReader5 reader, [NotNull] IPathResolutionManager pathConverter, DebugInfoType type, Func<IManagedSymbolReader> fallBackReaderFactory, Lifetime lifetime, ILogger logger, ISymbolModuleInfo moduleInfo)
  {
    // Checks up front that the native reader is usable: no documents, or a failing query on the
    // first document, raises DiaSymReaderException so the caller can switch to another reader.
    var documents = reader.GetDocuments();
    if (documents.IsEmpty())
      throw new DiaSymReaderException("Documents is empty");
    try
    {
      reader.GetMethodsInDocument(documents.First());
    }
    catch (Exception e)
    {
      throw new DiaSymReaderException("Failed to read pdb using DiaSymReaders", e);
    }

    var documentNames = documents.Select(document => document.GetName());
    // Creating the fallback is deferred until it is first needed; its exceptions are logged and
    // become null instead of propagating.
    var lazyFallbackReader = new Lazy<IManagedSymbolReader>(() =>
    {
      try
      {
        return fallBackReaderFactory();
      }
      catch (Exception e)
      {
        logger.Error(e, "Failed to create fallback symbol reader");
        return null;
      }
    });
    return new SymManagedReader(reader, pathConverter, type, lazyFallbackReader, documentNames, lifetime, logger, moduleInfo);
  }

  /// <summary>
  /// Drops cached document objects so they are rebuilt from the native reader's current state;
  /// method line offsets are kept.
  /// </summary>
  protected override void Reset()
  {
    base.Reset();
    myNameToDocuments.Clear();
    myDocumentsInMethods.Clear();
    myDocuments = null;
  }

  /// <summary>
  /// On any exception it logs and returns false; offsets written before the failure stay in place.
  /// </summary>
  public override bool TryUpdateReader(EnCDelta enCDelta)
  {
    try
    {
      foreach (var lineEdit in enCDelta.LineEdits)
      {
        var lineChanges = LineChangesManager.Create(lineEdit.LineChanges);

        var path = PathResolutionManager.CreateUserPathFrom(lineEdit.Path);
        var sourceDocument = GetDocument(path);
        if (sourceDocument == null)
        {
          Logger.Error($"Didn't find document for path:{path}");
          continue;
        }

        // Sorting by start line, then by column, puts an enclosing method before the methods whose
        // ranges lie inside it, which the lambdaHolder pass below relies on.
        var methods = GetManagedDocument(sourceDocument.Url).GetMethodsInternal().ToList();
        methods.Sort((l, r) =>
        {
          var startLineCmp = l.Coords.StartLine.CompareTo(r.Coords.StartLine);
          if (startLineCmp == 0)
          {
            return l.Coords.StartColumn.CompareTo(r.Coords.StartColumn);
          }

          return startLineCmp;
        });

        SymManagedMethod lambdaHolder = null;

        foreach (var method in methods)
        {
          var handesLine = method.Coords.StartLine;

          // A method with no source range gets offset 0 and ends any run of enclosed methods.
          if (method.Coords.IsEmpty)
          {
            myMethodToLineOffset[method.Token] = 0;
            lambdaHolder = null;
            continue;
          }

          if (lineChanges.TryGetNewLine(handesLine, out var newLine))
          {
            var lineOffset = newLine - handesLine;
            method.IncreaseOffset(lineOffset);
            lambdaHolder = method;
          }
          else
          {
            //ignore closures methods(имена класиов и соответвующих методов не ловятся под это условие) 
            if (lambdaHolder != null)
            {
              //lambda методы лежат в том же классе и их можно найти по контрейнснту что они лежат внутри другого методаы.
              if (lambdaHolder.Coords.Contains(method.Coords))
              {
                method.CurrentLineOffset = lambdaHolder.CurrentLineOffset;
              }
              else
              {
                // The first method outside the range ends the run; later methods are not matched
                // to this holder.
                lambdaHolder = null;
              }
            }
          }

          myMethodToLineOffset[method.Token] = method.CurrentLineOffset;
        }
      }

      foreach (var updateMethod in enCDelta.PdbDelta.UpdateMethods)
      {
        // Methods recompiled by the delta are reset to offset 0, so their lines are used as the
        // delta reports them.
        myMethodToLineOffset[(uint)updateMethod] = 0;
      }

      // The stream stays open for the reader's lifetime instead of being disposed at the end of
      // this method.
      var stream = new MemoryStream(enCDelta.PdbDelta.Pdb).WithLifetime(Lifetime);
      myReader.UpdateSymbolStore(stream, null);
      EncApplied = true;
      // Reset comes after the update so that documents and methods are rebuilt against the new
      // symbol store and the new offsets.
      Reset();
      return true;
    }
    catch (Exception e)
    {
      Logger.Error(e, "Failed to update reader");
      return false;
    }
  }

  protected override IManagedSymbolDocument GetDocumentImpl(ISymbolUrl url)
  {
    return GetManagedDocument(url);
  }

  protected override IManagedSymbolMethod GetMethodImpl(uint token)
  {
    var method = myReader.GetMethod((int)token);
    if (method == null)
      return null;
    return new SymManagedMethod(method, this, GetLineOffsetForMethod(token));
  }

  private int GetLineOffsetForMethod(uint token) => myMethodToLineOffset.TryGetValue(token, out var offset) ? offset : 0;

  protected override IReadOnlyList<IManagedSymbolDocument> GetDocumentsImpl()
  {
    // Built once and cached until Reset.
    return myDocuments ??= myReader.GetDocuments().Select(x => new SymManagedDocument(x, this)).ToArray();
  }

  protected override T TryGetUnmanagedReaderImpl<T>()
  {
    // Exposes the native reader only when it implements T; otherwise null.
    return myReader is T result ? result : null;
  }

  [CanBeNull]
  internal IManagedSymbolReader TryGetFallBackReader() => myLazyFallBackReader.Value;

  internal IReadOnlyList<SymManagedMethod> GetMethodsForDocument([NotNull] ISymUnmanagedDocument document)
  {
    var methods = myReader.GetMethodsInDocument(document);
    // Each method carries its recorded line offset from the moment it is built.
    return methods.Select(x => new SymManagedMethod(x, this, GetLineOffsetForMethod((uint)x.GetToken()))).ToArray();
  }

  internal IReadOnlyList<IManagedSymbolDocument> GetDocumentsForMethod(uint token)
  {
    // The first request for a token reads and caches the list; later requests return the cached
    // list.
    return myDocumentsInMethods.GetOrAdd(token, ReadDocumentsForMethod);
  }

  internal SymManagedDocument GetManagedDocument(ISymbolUrl symbolUrl)
  {
    // Looks up by the url's OriginUrl. On a miss it fetches the native document and passes it to
    // the other overload, which registers it under the name the native reader reports. If the
    // native reader returns no document, null is stored under OriginUrl.
    return myNameToDocuments.GetOrAdd(symbolUrl.OriginUrl, _ => GetManagedDocument(myReader.GetDocument(symbolUrl.OriginUrl)));
  }

  internal SymManagedDocument GetManagedDocument(ISymUnmanagedDocument document)
  {
    if (document is null)
      return null;
    var url = document.GetName();
    return myNameToDocuments.GetOrAdd(url, _ => document is null ? null : new SymManagedDocument(document, this));
  }

  private IReadOnlyList<IManagedSymbolDocument> ReadDocumentsForMethod(uint token)
  {
    // The retry count passed to GetDocumentsForMethodWithRetrying; it is also written to the error
    // log.
    const int retryingCount = 10;
    try
    {
      var documents = myReader
        .GetMethod((int)token)
        .GetDocumentsForMethodWithRetrying(retryingCount)
        .Select(GetManagedDocument);
      return documents.ToArray();
    }
    catch (Exception e)
    {
      // Any failure sends the request to the fallback reader's method for the same token. If there
      // is no fallback reader or no such method, an empty list is returned and cached.
      Logger.Error(e, $"Failed to get documents for method: {token}. {nameof(retryingCount)}={retryingCount}. Use fallback reader");
      var symbolReader = TryGetFallBackReader();
      if (symbolReader is null)
      {
        Logger.Error($"Fallback reader is null");
        return EmptyList<IManagedSymbolDocument>.Instance;
      }

      return symbolReader.GetMethod(token)?.Documents ?? EmptyList<IManagedSymbolDocument>.Instance;
    }
  }
}
