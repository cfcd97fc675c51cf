/*
 * Resolves symbol readers, module paths and source documents by module ID. canGetInfoFromHost says
 * whether the host may be consulted, and results marked CanBeNull may be null.
 */
using JetBrains.Annotations;
using JetBrains.Util;
using Debugger.Common.PathResolution;

namespace Debugger.Common.ManagedSymbols;

public interface IDebugDataProvider
{
  [CanBeNull] IManagedSymbolReader GetSymbolReader([NotNull] FileSystemPath modulePath, System.Guid mvid, bool canGetInfoFromHost);

  bool HasProviderForModule(System.Guid mvid);

  [CanBeNull] FileSystemPath TryGetModulePath(System.Guid mvid);

  [CanBeNull] System.Tuple<IManagedSymbolDocument, System.Guid> GetDocumentAndMvid(IUserDebugPath userPath, bool canGetInfoFromHost);
}
