using System;
using System.Collections.Generic;
using Debugger.Common.ManagedSymbols;
using Debugger.Common.PathResolution;
using JetBrains.Annotations;
using JetBrains.Collections.Viewable;
using JetBrains.Core;
using JetBrains.Lifetimes;
using JetBrains.Util;

namespace Debugger.Common.PathResolution
{
  /// <summary>Maps the document urls of symbols to the user's files on the debugged machine and back.</summary>
  public interface IPathResolutionManager
  {
    ISignal<Unit> ResolversUpdated { get; }

    [CanBeNull] IUserDebugPath TryResolve([NotNull] ISymbolUrl url);
    [CanBeNull] IManagedSymbolUrl TryResolve([NotNull] IUserDebugPath userPath);
    IVirtualPathSymbolManager GetPathSymbolManager([NotNull] ISymbolUrl url);
    IVirtualPathSymbolManager GetPathSymbolManager([NotNull] IUserDebugPath userPath);
    IUserDebugPath CreateUserPathFrom([NotNull] string userPath);
    IManagedSymbolUrl CreateManagedSymbolUrlFrom([NotNull] string url, [CanBeNull] ISymbolModuleInfo moduleInfo);
    IManagedSymbolUrl ToManagedSymbolUrl([NotNull] ISymbolUrl url);
    IUserPathToSymbolResolver CreateUserPathToSymbolResolver(Lifetime lifetime, IEnumerable<ISymbolUrl> urls);
  }

  /// <summary>A file path of the user's machine.</summary>
  public interface IUserDebugPath
  {
    IPathResolutionManager PathResolutionManager { get; }
    ShortName ShortName { get; }
    string Path { get; }
    bool ExistsOnDebugMachine();
    bool Match([CanBeNull] ISymbolUrl url);
    bool Match([CanBeNull] IUserDebugPath userPath);
  }

  public interface IUserPathToSymbolResolver
  {
    /// <summary>Resolvers of higher priority are asked first.</summary>
    int Priority { get; }
    ISignal<Unit> Changed { get; }
    [CanBeNull] IManagedSymbolUrl TryResolve([NotNull] IUserDebugPath userPath);
  }

  public interface ISymbolToUserPathResolver
  {
    int Priority { get; }
    ISignal<Unit> Changed { get; }
    /// <returns>the user's path, or null</returns>
    [CanBeNull] string TryResolve([NotNull] ISymbolUrl url);
  }

  /// <summary>One document, known by its url or by the user's path.</summary>
  public interface IVirtualPathSymbolManager
  {
    [CanBeNull] IManagedSymbolUrl TryGetSymbolUrl();
    IUserDebugPath ResolveBestUserPath();
    IEnumerable<IManagedSymbolDocument> GetDocuments();
    bool Exists();
  }

  public class SimpleSymbolUrl : ISymbolUrl
  {
    public string OriginUrl { get; }
    public ShortName ShortName { get; }
    public ISymbolModuleInfo ModuleInfo { get; }

    public SimpleSymbolUrl([NotNull] string originUrl, [CanBeNull] ISymbolModuleInfo moduleInfo)
      : this(originUrl, ShortName.Create(originUrl), moduleInfo)
    {
    }

    public SimpleSymbolUrl([NotNull] string originUrl, ShortName shortName, [CanBeNull] ISymbolModuleInfo moduleInfo)
    {
      OriginUrl = originUrl;
      ShortName = shortName;
      ModuleInfo = moduleInfo;
    }

    /// <summary>The same document name, whatever module holds it.</summary>
    public bool Match(ISymbolUrl url)
    {
      return url != null && ShortName.Equals(url.ShortName) && string.Equals(OriginUrl, url.OriginUrl, StringComparison.Ordinal);
    }

    public override bool Equals(object obj) => obj is ISymbolUrl url && Match(url);
    public override int GetHashCode() => ShortName.GetHashCode();
    public override string ToString() => OriginUrl;
  }

  public partial class UserPathToSymbolResolver
  {
    /// <summary>Of the urls with the path's short name, the one that shares the longest tail with it.</summary>
    private IManagedSymbolUrl TryGetMatchedSymbolUrlNoCache(IUserDebugPath userPath)
    {
      var best = myMap[userPath.ShortName].TakeMin(url => -LongestCommonSuffixLength(url, userPath));
      return best == null ? null : myPathResolutionManager.ToManagedSymbolUrl(best);
    }
  }
}

namespace Debugger.Common.Utils
{
  public static class DebugPathsUtils
  {
    /// <summary>The user's path a resolver gives for the url, else the url itself taken as a path.</summary>
    [NotNull]
    public static IUserDebugPath ResolveUserPathOrConvertUrl([NotNull] ISymbolUrl url, [NotNull] IPathResolutionManager pathResolutionManager)
    {
      return pathResolutionManager.TryResolve(url) ?? pathResolutionManager.CreateUserPathFrom(url.OriginUrl);
    }

    [NotNull]
    public static IUserDebugPath ResolveUserPathOrConvertUrl([NotNull] IManagedSymbolUrl url)
    {
      return ResolveUserPathOrConvertUrl(url, url.PathResolutionManager);
    }
  }
}
