/*
 * Maps file paths from PDB debug info to files in the current solution and caches each answer.
 * Absolute paths are used as-is, and relative ones are resolved to a project file through the
 * stack-trace resolver. Access is confined to the main thread.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application.Threading;
using JetBrains.IDE.StackTrace;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Feature.Services.StackTraces.StackTrace;
using JetBrains.Util;

namespace DPA.Plugin.Implementation
{
  [ThreadUnsafe]
  public class PdbFileNameToSolutionFile
  {
    private readonly IShellLocks myShellLocks;
    private readonly StackTracePathResolverCache myPathResolverCache;
    /// <summary>
    /// Also caches empty results, so paths that fail to resolve are not looked up again.
    /// </summary>
    private readonly Dictionary<string, FileSystemPath> myFilePathResolveCache = new Dictionary<string, FileSystemPath>();

    public PdbFileNameToSolutionFile(IShellLocks shellLocks, StackTracePathResolverCache pathResolverCache)
    {
      myShellLocks = shellLocks;
      myPathResolverCache = pathResolverCache;
    }

    public FileSystemPath Resolve(string pdbPath)
    {
      // The cache is a plain Dictionary, so this guards it against use from other threads.
      myShellLocks.AssertMainThread();
      if (myFilePathResolveCache.TryGetValue(pdbPath, out var fileSystemPath))
        return fileSystemPath;

      fileSystemPath = ResolveImpl(pdbPath);
      myFilePathResolveCache.Add(pdbPath, fileSystemPath);
      return fileSystemPath;
    }

    private FileSystemPath ResolveImpl(string path)
    {
      var parse = FileSystemPath.TryParse(path);
      // An unparsable path yields an empty path, which is returned and cached as-is.
      if (parse.IsEmpty)
        return parse;
      if (parse.IsAbsolute)
        return parse;

      // Relative paths are resolved through the resolver cache from the path and its file name,
      // and the result is the location of the matched project file.
      var projectFile = StackTracePathResolver.TryResolveProjectFile(myPathResolverCache, path, parse.Name);
      if (projectFile != null)
        return projectFile.Location;

      return FileSystemPath.Empty;
    }
  }
}
