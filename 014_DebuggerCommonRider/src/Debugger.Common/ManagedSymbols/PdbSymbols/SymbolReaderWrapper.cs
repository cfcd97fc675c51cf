/*
 * Adapts a module debug-data provider to the symbol reader interface. It forwards method and
 * document lookups along with the canGetInfoFromHost flag fixed at construction. It always reports
 * portable PDB symbols, never offers an unmanaged reader and never accepts an edit-and-continue
 * update.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using Microsoft.DiaSymReader;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.Logging;
using Debugger.Common.EnC;
using Debugger.Common.PathResolution;
using Debugger.Common.Utils;

namespace Debugger.Common.ManagedSymbols.PdbSymbols;

public class SymbolReaderWrapper : IManagedSymbolReader
{
  public SymbolsType SymbolsType => SymbolsType.PortablePdb;
  public IPathResolutionManager PathResolutionManager { get; }

  private readonly IModuleDebugDataProviderInternal myProvider;
  private readonly bool myCanGetInfoFromHost;

  public SymbolReaderWrapper([NotNull] IModuleDebugDataProviderInternal provider, IPathResolutionManager pathResolutionManager, bool canGetInfoFromHost)
  {
    PathResolutionManager = pathResolutionManager;
    myProvider = provider;
    myCanGetInfoFromHost = canGetInfoFromHost;
  }

  public IManagedSymbolMethod? GetMethod(uint token)
  {
    return myProvider.GetMethod(token, myCanGetInfoFromHost);
  }

  public IManagedSymbolDocument? GetDocument(ISymbolUrl url)
  {
    // A symbol URL is first turned into a user path through the path resolution manager, then
    // looked up like the overload below.
    var userPath = DebugPathsUtils.ResolveUserPathOrConvertUrl(url, PathResolutionManager);
    return myProvider.GetDocument(userPath, myCanGetInfoFromHost);
  }

  public IManagedSymbolDocument? GetDocument(IUserDebugPath userPath)
  {
    return myProvider.GetDocument(userPath, myCanGetInfoFromHost);
  }

  public IReadOnlyList<IManagedSymbolDocument>? GetDocuments()
  {
    // Document listing is the one lookup that does not pass the host flag.
    return myProvider.GetDocuments();
  }

  public T? TryGetUnmanagedReader<T>() where T : class, ISymUnmanagedReader
  {
    return null;
  }

  /// <summary>
  /// Always false, so an EnCDelta is never applied through this reader.
  /// </summary>
  public bool TryUpdateReader(EnCDelta enCDelta)
  {
    return false;
  }
}
