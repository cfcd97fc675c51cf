/*
 * Finds and loads assemblies for the designer by full display name. It searches the directories
 * given at construction, which AddDirectory can extend, and then the global assembly cache of the
 * running runtime, accepting the same or a newer version there. Each loaded assembly is stored
 * with the file it came from. Repeated requests and GetLoadedAssemblyPath are answered from that
 * record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using JetBrains.Annotations;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Reader.Impl;
using JetBrains.Metadata.Utils;
using JetBrains.Util;

namespace JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services.Loading
{
  public class DesignerAssemblyLoader : IAssemblyLoader
  {
    private readonly ILogger myLogger;
    private readonly IAssemblyResolver myAssemblyResolver;
    private readonly AssemblyResolverOnFolders myFolderAssemblyResolver;
    /// <summary>
    /// An assembly loaded from a byte array reports no Location, so its file path is kept next to
    /// the Assembly.
    /// </summary>
    private readonly struct AssemblyAndLocation
    {
      public Assembly Assembly { get; }
      public FileSystemPath Location { get; }

      public AssemblyAndLocation(Assembly assembly, FileSystemPath location) => (Assembly, Location) = (assembly, location);
    }

    private readonly Dictionary<string, AssemblyAndLocation> myLoadedAssemblies = new Dictionary<string, AssemblyAndLocation>();

    public DesignerAssemblyLoader(ILogger logger, params FileSystemPath[] knownDirectories)
    {
      myLogger = logger;
      myFolderAssemblyResolver = new AssemblyResolverOnFolders(knownDirectories);
      myAssemblyResolver = new CombiningAssemblyResolver(
        myFolderAssemblyResolver,
        DotNetFrameworkGacAssemblyResolver.CreateOnCurrentRuntimeGac(GacResolvePreferences.MatchSameOrNewer));
    }

    
    /// <summary>
    /// Cache hits need the exact requested string. When no path resolves, the method logs at
    /// verbose level and returns null.
    /// </summary>
    public virtual Assembly GetAssemblyByName(string fullAssemblyName)
    {
      var requestedFullAssemblyName = fullAssemblyName;
      if (myLoadedAssemblies.TryGetValue(requestedFullAssemblyName, out var found))
        return found.Assembly;

      var assemblyNameInfo = AssemblyNameInfo.Parse(requestedFullAssemblyName);
      myAssemblyResolver.ResolveAssembly(assemblyNameInfo, out var resultPath, new EmptyResolveContext());
      if (resultPath == null)
      {
        myLogger.Verbose("Can't load assembly: " + fullAssemblyName);
        return null;
      }

      // Reading the bytes first loads the image without keeping the file open.
      found = new AssemblyAndLocation(Assembly.Load(File.ReadAllBytes(resultPath.FullPath)), resultPath);
      myLoadedAssemblies.Add(fullAssemblyName, found);
      return found.Assembly;
    }
    
    public Assembly SafeGetAssemblyByName(string fullAssemblyName)
    {
      using (CurrentDomainAssemblyResolver.WithKnownAssemblies(this))
        return GetAssemblyByName(fullAssemblyName);
    }

    /// <summary>
    /// A null assembly gives null. Otherwise a missing type throws instead of returning null, and
    /// the name is matched ignoring case.
    /// </summary>
    public Type SafeGetType(string typeName, Assembly assembly)
    {
      using (CurrentDomainAssemblyResolver.WithKnownAssemblies(this))
        return assembly?.GetType(typeName, throwOnError: true, ignoreCase: true);
    }

    [CanBeNull]
    public FileSystemPath GetLoadedAssemblyPath(string fullAssemblyName)
    {
      if (myLoadedAssemblies.TryGetValue(fullAssemblyName, out var found))
        return found.Location;
      return null;
    }

    public void AddDirectory(FileSystemPath directoryPath)
    {
      if (!myFolderAssemblyResolver.IsUnderResolvePaths(directoryPath))
        myFolderAssemblyResolver.AddPath(directoryPath);
    }
  }
}
