/*
 * Maps arbitrary file paths onto a fixed set of source paths given at construction, grouped by
 * short name. TryGetOriginPath returns the registered path that equals the input or that resolves
 * to the same final path once symlinks are followed; otherwise it returns FileSystemPath.Empty.
 * Origin and real-path lookups are each cached per path in concurrent dictionaries that compare
 * full names, and empty results are cached as well.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Diagnostics;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace Debugger.Common.PathResolution
{
	public class SimplePathResolver
	{
		private readonly OneToSetMap<ShortName, FileSystemPath> myShortToFullPath;
		private readonly ConcurrentDictionary<FileSystemPath, FileSystemPath> myPathToRealPaths;
		private readonly ConcurrentDictionary<FileSystemPath, FileSystemPath> myPathToOriginPaths;
		private readonly ILogger myLogger = Logger.GetLogger<SimplePathResolver>();

		public SimplePathResolver(IEnumerable<FileSystemPath> sourcePaths)
		{
			myShortToFullPath = new OneToSetMap<ShortName, FileSystemPath>(ShortName.EqualityComparer.Instance);
			myPathToRealPaths = new ConcurrentDictionary<FileSystemPath, FileSystemPath>(FileSystemPathFullNameComparer.Instance);
			myPathToOriginPaths = new ConcurrentDictionary<FileSystemPath, FileSystemPath>(FileSystemPathFullNameComparer.Instance);
			
			foreach (var sourcePath in sourcePaths)
			{
				var shortName = ShortName.Create(sourcePath);
				myShortToFullPath.Add(shortName, sourcePath);
			}
		}

		public FileSystemPath TryGetOriginPath(FileSystemPath path)
		{
			return myPathToOriginPaths.GetOrAdd(path, GetOriginPathSafe);
		}
		
		/// <summary>
		/// Example: with /src/a.cs registered and /link/a.cs resolving to /src/a.cs, the input
		/// /link/a.cs is not in the set, resolves to /src/a.cs, and that registered path is
		/// returned. Empty is returned when no registered path shares the short name.
		/// </summary>
		private FileSystemPath GetOriginPathSafe(FileSystemPath path)
		{
			var shortName = ShortName.Create(path);
			
			if (!HasShortName(shortName))
				return FileSystemPath.Empty;

			var targetPaths = myShortToFullPath[shortName];
			if (targetPaths.Contains(path))
				return path;
			
			var realPath = TryGetRealPath(path);
			
			if (realPath.IsNullOrEmpty())
				return FileSystemPath.Empty;
			
			foreach (var targetPath in targetPaths)
			{
				// Comparing directly first avoids resolving symlinks for a target that already
				// equals the real path.
				if (targetPath == realPath) // fast comparer
					return targetPath;
				
				var realPathForTarget = TryGetRealPath(targetPath);
					
				if (!realPathForTarget.IsNullOrEmpty() && realPathForTarget == realPath)
					return targetPath;
			}
			
			return FileSystemPath.Empty;
		}
		
		public bool HasShortName(ShortName shortName)
		{
			return myShortToFullPath.ContainsKey(shortName);
		}

		public FileSystemPath TryGetRealPath(FileSystemPath path)
		{
			return myPathToRealPaths.GetOrAdd(path, GetRealPathSafe);
		}

		private FileSystemPath GetRealPathSafe(FileSystemPath path)
		{
			using var cookie = myLogger.Trace().StopwatchCookie($@"Resolve symlink for path: {path}");
			
			try
			{
				// Empty or relative paths are not resolved; missing files and Win32 errors give
				// Empty without logging.
				if (path.IsNullOrEmpty() || !path.IsAbsolute)
					return FileSystemPath.Empty;
				
				return FileSystemUtil.GetFinalPathName(path);
			}
			catch (System.IO.FileNotFoundException) { }
			catch (System.IO.DirectoryNotFoundException) { }
			catch (System.ComponentModel.Win32Exception) { }
			catch (Exception e) { myLogger.Error(e, $@"Failed to resolve symlink for path: {path}"); }
			
			return FileSystemPath.Empty;
		}
	}
}
