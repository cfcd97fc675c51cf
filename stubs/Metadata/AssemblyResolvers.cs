// Stand-in for JetBrains.Metadata's assembly resolvers: an assembly name resolved to a file in given folders or in the
// global assembly cache of the running .NET Framework or Mono, and the current domain's failed loads handed to a loader.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Utils;
using JetBrains.Util;

namespace JetBrains.Metadata.Reader.API
{
  public interface IModuleReferenceResolveContext
  {
  }

  public interface IAssemblyResolver
  {
    bool ResolveAssembly(AssemblyNameInfo name, out FileSystemPath path, IModuleReferenceResolveContext context);
  }

  public interface IAssemblyLoader
  {
    Assembly GetAssemblyByName(string fullAssemblyName);
  }
}

namespace JetBrains.Metadata.Reader.Impl
{
  public sealed class EmptyResolveContext : IModuleReferenceResolveContext
  {
  }

  /// <summary>Finds `Name.dll` or `Name.exe` of the same name and public key token, and the same or a newer version.</summary>
  public sealed class AssemblyResolverOnFolders : IAssemblyResolver
  {
    private readonly List<FileSystemPath> myFolders;

    public AssemblyResolverOnFolders(params FileSystemPath[] folders) { myFolders = folders.ToList(); }

    public bool IsUnderResolvePaths(FileSystemPath path)
    {
      lock (myFolders)
        return myFolders.Any(folder => path == folder || path.FullPath.StartsWith(folder.FullPath + Path.DirectorySeparatorChar));
    }

    public void AddPath(FileSystemPath folder)
    {
      lock (myFolders) myFolders.Add(folder);
    }

    public bool ResolveAssembly(AssemblyNameInfo name, out FileSystemPath path, IModuleReferenceResolveContext context)
    {
      FileSystemPath[] folders;
      lock (myFolders) folders = myFolders.ToArray();
      path = folders.SelectMany(folder => new[] { folder / (name.AssemblyName.Name + ".dll"), folder / (name.AssemblyName.Name + ".exe") })
        .FirstOrDefault(file => file.ExistsFile && Matches(AssemblyName.GetAssemblyName(file.FullPath), name.AssemblyName));
      return path != null;
    }

    internal static bool Matches(AssemblyName found, AssemblyName requested)
    {
      var token = requested.GetPublicKeyToken();
      return string.Equals(found.Name, requested.Name, StringComparison.OrdinalIgnoreCase) &&
             (requested.Version == null || found.Version >= requested.Version) &&
             (token == null || token.Length == 0 || (found.GetPublicKeyToken() ?? new byte[0]).SequenceEqual(token));
    }
  }

  /// <summary>The first of the resolvers that resolves the name.</summary>
  public sealed class CombiningAssemblyResolver : IAssemblyResolver
  {
    private readonly IAssemblyResolver[] myResolvers;

    public CombiningAssemblyResolver(params IAssemblyResolver[] resolvers) { myResolvers = resolvers; }

    public bool ResolveAssembly(AssemblyNameInfo name, out FileSystemPath path, IModuleReferenceResolveContext context)
    {
      foreach (var resolver in myResolvers)
        if (resolver.ResolveAssembly(name, out path, context)) return true;
      path = null;
      return false;
    }
  }
}

namespace JetBrains.Metadata.Utils
{
  public enum GacResolvePreferences { MatchSameOrNewer }

  /// <summary>The global assembly cache: `gac/Name/Version__Token/Name.dll` beside Mono's corlib, the .NET Framework's
  /// `Microsoft.NET/assembly/GAC_*/Name/v4.0_Version__Token/Name.dll` on Windows; none on .NET Core.</summary>
  public sealed class DotNetFrameworkGacAssemblyResolver : IAssemblyResolver
  {
    private readonly string[] myRoots;

    private DotNetFrameworkGacAssemblyResolver(string[] roots) { myRoots = roots; }

    public static DotNetFrameworkGacAssemblyResolver CreateOnCurrentRuntimeGac(GacResolvePreferences preferences)
    {
      var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
      var roots = new[] { "GAC_MSIL", Environment.Is64BitProcess ? "GAC_64" : "GAC_32" }.Select(gac => Path.Combine(windows, "Microsoft.NET", "assembly", gac))
        .Concat(new[] { Path.Combine(Path.GetDirectoryName(typeof(object).Assembly.Location) ?? "", "..", "gac") });
      return new DotNetFrameworkGacAssemblyResolver(roots.Where(Directory.Exists).ToArray());
    }

    public bool ResolveAssembly(AssemblyNameInfo name, out FileSystemPath path, IModuleReferenceResolveContext context)
    {
      path = myRoots.Select(root => Path.Combine(root, name.AssemblyName.Name)).Where(Directory.Exists)
        .SelectMany(Directory.GetDirectories).Select(folder => Path.Combine(folder, name.AssemblyName.Name + ".dll")).Where(File.Exists)
        .Select(file => new { File = file, Name = AssemblyName.GetAssemblyName(file) })
        .Where(found => Reader.Impl.AssemblyResolverOnFolders.Matches(found.Name, name.AssemblyName))
        .OrderBy(found => found.Name.Version).Select(found => FileSystemPath.Parse(found.File)).FirstOrDefault();
      return path != null;
    }
  }

  public static class CurrentDomainAssemblyResolver
  {
    /// <summary>While the cookie lives, the assemblies that the current domain does not find are asked of the loader.</summary>
    public static IDisposable WithKnownAssemblies(IAssemblyLoader loader) => new Cookie(loader);

    private sealed class Cookie : IDisposable
    {
      private readonly IAssemblyLoader myLoader;

      public Cookie(IAssemblyLoader loader)
      {
        myLoader = loader;
        AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
      }

      private Assembly OnAssemblyResolve(object sender, ResolveEventArgs args) => myLoader.GetAssemblyByName(args.Name);

      public void Dispose() => AppDomain.CurrentDomain.AssemblyResolve -= OnAssemblyResolve;
    }
  }
}
