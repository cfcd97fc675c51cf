/*
 * Translates between symbol-file URLs and user-visible source paths by asking two priority-ordered
 * resolver lists, and caches each answer in a concurrent dictionary keyed by fuzzy path equality.
 * When any resolver raises Changed, ResolversUpdated fires and both result caches are cleared;
 * they are also cleared when the lifetime ends. Path equality goes through Match: short names must
 * agree first, then the paths are compared as parsed FileSystemPath values, and last they are
 * compared after symlinks are resolved to final paths, which have their own cache. The nested
 * UserDebugPath, SimpleManagedSymbolUrl and VirtualPathSymbolManagerBase types hold a reference
 * back to the manager and route matching and existence checks through it.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Debugger.Common.ManagedSymbols;
using Debugger.Common.Utils;
using JetBrains.Annotations;
using JetBrains.Core;
using JetBrains.Diagnostics;
using JetBrains.Lifetimes;
using JetBrains.Collections.Viewable;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace Debugger.Common.PathResolution
{
	public class PathResolutionManager : IPathResolutionManager
	{
		protected ILogger Logger { get; }
		protected Lifetime Lifetime { get; }
		/// <summary>
		/// Maps a raw path string to its symlink-resolved full path, or to null when it can't be
		/// resolved; InvalidateCaches does not clear it, so entries live as long as the manager.
		/// </summary>
		private readonly ConcurrentDictionary<string, string> mySymlinkCache = new ConcurrentDictionary<string, string>();
		public ISignal<Unit> ResolversUpdated { get; } = new Signal<Unit>();
		
		private readonly IUserPathToSymbolResolver[] myUserPathToSymbolResolvers;
		private readonly ISymbolToUserPathResolver[] mySymbolToUserPathResolvers;

		/// <summary>
		/// Both caches store null results too, so a path that no resolver could map stays
		/// unresolved until ResolversUpdated fires.
		/// </summary>
		private readonly ConcurrentDictionary<ISymbolUrl, IUserDebugPath> mySymbolToUserPathCache;
		private readonly ConcurrentDictionary<IUserDebugPath, IManagedSymbolUrl> myUserPathToSymbolCache;
		
		protected PathResolutionManager(
			[NotNull] ILogger logger, Lifetime lifetime,
			[NotNull] IEnumerable<ISymbolToUserPathResolver> symbolToUserPathResolvers,
			[NotNull] IEnumerable<IUserPathToSymbolResolver> userPathToSymbolResolvers)
		{
			Logger = logger;
			Lifetime = lifetime;
			// Sorted by descending Priority so the highest-priority resolver is asked first, and
			// the first non-null answer wins.
			myUserPathToSymbolResolvers = userPathToSymbolResolvers.OrderByDescending(x => x.Priority).ToArray();
			// Keys compare through Match, so a symlinked path and its target can hit the same
			// entry; for UserDebugPath keys the hash comes from the short name alone, which Match
			// requires to be equal.
			myUserPathToSymbolCache = new ConcurrentDictionary<IUserDebugPath, IManagedSymbolUrl>(UserDebugPathEqualityComparer.Instance);

			mySymbolToUserPathResolvers = symbolToUserPathResolvers.OrderByDescending(x => x.Priority).ToArray();
			mySymbolToUserPathCache = new ConcurrentDictionary<ISymbolUrl, IUserDebugPath>(SymbolUrlEqualityComparer.Instance);

			// subscribe to changes
			foreach (var resolver in myUserPathToSymbolResolvers)
				resolver.Changed.Advise(lifetime, _ => ResolversUpdated.Fire());
			foreach (var symbolToUserPathResolver in mySymbolToUserPathResolvers)
				symbolToUserPathResolver.Changed.Advise(lifetime, _ => ResolversUpdated.Fire());
			// Clearing on every update keeps cached answers from outliving a change in any
			// resolver.
			ResolversUpdated.Advise(lifetime, InvalidateCaches);
			lifetime.OnTermination(InvalidateCaches);
		}

		private void InvalidateCaches()
		{
			mySymbolToUserPathCache.Clear();
			myUserPathToSymbolCache.Clear();
		}

		[NotNull]
		public static IPathResolutionManager CreateDefault([NotNull] ILogger logger, Lifetime lifetime)
		{
			// With no resolvers, both TryResolve overloads return null.
			return new PathResolutionManager(logger, lifetime, EmptyList<ISymbolToUserPathResolver>.Instance, EmptyList<IUserPathToSymbolResolver>.Instance);
		}

		public IUserDebugPath TryResolve(ISymbolUrl url)
		{
			// Returns before touching the cache, so nothing is stored when there are no resolvers.
			if (mySymbolToUserPathResolvers.IsEmpty())
				return null;

			// GetOrAdd may run the factory more than once when calls for the same key overlap, but
			// only one result is kept.
			return mySymbolToUserPathCache.GetOrAdd(url, TryResolveUserPathNoCache);
		}
		
		public IManagedSymbolUrl TryResolve(IUserDebugPath userPath)
		{
			if (myUserPathToSymbolResolvers.IsEmpty())
				return null;

			return myUserPathToSymbolCache.GetOrAdd(userPath, TryResolveSymbolUrlNoCache);
		}

		/// <summary>
		/// Tries the resolvers in priority order; one that returns null or throws is skipped, with
		/// the exception logged, and the next is tried; the finally block logs completion even when
		/// a result is returned.
		/// </summary>
		private IUserDebugPath TryResolveUserPathNoCache(ISymbolUrl url)
		{
			foreach (var resolver in mySymbolToUserPathResolvers)
			{
				try
				{
					Logger.Trace()?.Log($"Resolve for {url} started. Resolver: {resolver.GetType().Name}");
					var result = resolver.TryResolve(url);
					if (result is null) continue;
		
					Logger.Trace()?.Log($"Url: {url} resolved to UserPath: {result}. Resolver: {resolver.GetType()}");
					// Wraps the resolver's raw string in a UserDebugPath bound to this manager.
					return CreateUserPathFrom(result);
				}
				catch (Exception e)
				{
					Logger.Error(e, $"Failed to resolve user path for symbolUrl: {url}. Resolver: {resolver.GetType()}");
				}
				finally
				{
					Logger.Trace()?.Log($"Resolve for {url} finished. Resolver: {resolver.GetType().Name}");
				}
			}
			
			return null;
		}
		
		/// <summary>
		/// Same fallthrough as TryResolveUserPathNoCache, but here the resolver already returns a
		/// managed url, which is passed back unchanged.
		/// </summary>
		private IManagedSymbolUrl TryResolveSymbolUrlNoCache(IUserDebugPath userPath)
		{
			foreach (var resolver in myUserPathToSymbolResolvers)
			{
				try
				{
					var url = resolver.TryResolve(userPath);
					if (url is null) continue;
					
					if (Logger.IsTraceEnabled())
						Logger.Trace($"UserPath: {userPath} resolved to Url: {url}. Resolver: {resolver.GetType()}");
					
					return url;
				}
				catch (Exception e)
				{
					Logger.Error(e, $"Failed to resolve symbolUrl for user path: {userPath}. Resolver: {resolver.GetType()}");
				}
			}
			
			return null;
		}
		
		public virtual IVirtualPathSymbolManager GetPathSymbolManager(ISymbolUrl url)
		{
			// A non-managed url is wrapped first, so the symbol manager always holds an
			// IManagedSymbolUrl.
			return new VirtualPathSymbolManagerBase(ToManagedSymbolUrl(url), this);
		}
		
		public virtual IVirtualPathSymbolManager GetPathSymbolManager(IUserDebugPath userPath)
		{
			return new VirtualPathSymbolManagerBase(userPath, this);
		}
		
		public IUserDebugPath CreateUserPathFrom(string userPath)
		{
			return new UserDebugPath(userPath, this);
		}
		
		public IManagedSymbolUrl CreateManagedSymbolUrlFrom(string url, ISymbolModuleInfo moduleInfo)
		{
			return new SimpleManagedSymbolUrl(url, moduleInfo, this);
		}

		public IManagedSymbolUrl ToManagedSymbolUrl(ISymbolUrl url)
		{
			// Returns the same instance when it is already managed; otherwise copies its origin
			// url, short name and module info into a new wrapper.
			return url as IManagedSymbolUrl ?? new SimpleManagedSymbolUrl(url, this);
		}

		public IUserPathToSymbolResolver CreateUserPathToSymbolResolver(Lifetime lifetime, IEnumerable<ISymbolUrl> urls)
		{
			return new UserPathToSymbolResolver(lifetime, this, urls);
		}

		/// <summary>
		/// Runs the cheapest checks first: short names, then the parsed paths, then left's real
		/// path against right as written, then right's real path against left's raw or real path.
		/// Example: left /link/a.cs pointing to /src/a.cs and right /src/a.cs match on the third
		/// check without resolving right.
		/// </summary>
		private bool Match([NotNull] IUserDebugPath left, [NotNull] IUserDebugPath right)
		{
			// short name check
			if (!left.ShortName.Equals(right.ShortName))
				return false;
			// actual compare
			if (PathsIdentical(left.Path, right.Path))
				return true;
			
			string leftReal = TryResolveSymlink(left);
			
			// resolve one of path (left)
			if (leftReal != null && PathsIdentical(leftReal, right.Path))
				return true;
			
			string rightReal = TryResolveSymlink(right);
			
			// If right can't be resolved, every comparison still possible has already been made.
			if (rightReal == null)
				return false;
			
			// resolve both of path
			if (leftReal == null)
				return PathsIdentical(left.Path, rightReal);
			
			return PathsIdentical(leftReal, rightReal);
		}
		
		/// <summary>
		/// Unparseable or empty paths never compare equal, even to an identical string.
		/// </summary>
		private static bool PathsIdentical([NotNull] string left, [NotNull] string right)
		{
			var l = FileSystemPath.TryParse(left);
			
			if (l.IsNullOrEmpty())
				return false;
			
			var r = FileSystemPath.TryParse(right);
			
			if (r.IsNullOrEmpty())
				return false;

			return l == r;
		}


		/// <summary>
		/// Compares in this order: short name, raw path against the url's origin, the cached
		/// user-path-to-symbol resolution, and last the url converted to a user path and matched as
		/// two user paths.
		/// </summary>
		private bool Match([NotNull] IUserDebugPath userPath, [NotNull] ISymbolUrl url)
		{
			// short name check
			if (!userPath.ShortName.Equals(url.ShortName))
				return false;
			
			if (PathsIdentical(userPath.Path, url.OriginUrl))
				return true;
			
			// Goes through the cached TryResolve, whose key lookup can itself call Match on user
			// paths.
			var managedUrl = TryResolve(userPath);
			
			if (managedUrl != null) // fast compare
				return url.Match(managedUrl);
			
			var urlUserPath = DebugPathsUtils.ResolveUserPathOrConvertUrl(url, this);
			
			return Match(urlUserPath, userPath);
		}
		
		/// <summary>
		/// Resolves only absolute paths valid on the current OS. Missing files and Win32 errors
		/// give null silently, other exceptions are logged, and every outcome, null included, is
		/// cached by the raw path string.
		/// </summary>
		private string TryResolveSymlink(IUserDebugPath rightReal)
		{
			return mySymlinkCache.GetOrAdd(rightReal.Path, path =>
			{
				var filePath = FileSystemPath.TryParse(path);
				
				if (filePath.IsNullOrEmpty() || !filePath.IsValidOnCurrentOS || !filePath.IsAbsolute)
					return null;
					
				using var cookie = Logger.Trace().StopwatchCookie($"Resolve symlink for path: {path}");
				try
				{
					var realPath = FileSystemUtil.GetFinalPathName(filePath);

					if (realPath.IsNullOrEmpty() || !realPath.IsAbsolute || !realPath.IsValidOnCurrentOS)
						return null;
					
					Logger.Trace("Symlinked Path: {0} resolved to real Path: {1}", path, realPath);
					return realPath.FullPath;
				}
				catch (System.IO.FileNotFoundException) { }
				catch (System.IO.DirectoryNotFoundException) { }
				catch (System.ComponentModel.Win32Exception) { }
				catch (Exception e) { Logger.Error(e, $"Failed to resolve symlink for path: {path}"); }
				
				return null;
			});
		} 

		/// <summary>
		/// Overridable hook used by VirtualPathSymbolManagerBase.Exists; by default it checks the
		/// debug machine.
		/// </summary>
		protected virtual bool Exists([NotNull] string path)
		{
			return ExistsOnDebugMachine(path);
		}

		/// <summary>
		/// System.IO.File.Exists returns false for directories, and any exception is treated as not
		/// existing.
		/// </summary>
		protected virtual bool ExistsOnDebugMachine([NotNull] string path)
		{
			try
			{
				return System.IO.File.Exists(path);
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Equality is Match, which can touch the file system to resolve symlinks; GetHashCode uses
		/// only the short name, which Match requires to be equal, so matching paths land in the
		/// same hash bucket.
		/// </summary>
		private class UserDebugPath : IUserDebugPath, IEquatable<IUserDebugPath>
		{
			private readonly PathResolutionManager myPathResolutionManager;
			public IPathResolutionManager PathResolutionManager => myPathResolutionManager;
			
			public ShortName ShortName { get; }
			public string Path { get; }

			public UserDebugPath([NotNull] string path, PathResolutionManager pathResolutionManager)
			{
				Path = path;
				myPathResolutionManager = pathResolutionManager;
				// Computed once, because every comparison checks it first.
				ShortName = ShortName.Create(path);
			}
			
			public bool ExistsOnDebugMachine()
			{
				return myPathResolutionManager.ExistsOnDebugMachine(Path);
			}
			
			public bool Match(ISymbolUrl url)
			{
				if (url is null)
					return false;
				
				return myPathResolutionManager.Match(this, url);
			}
			
			public bool Match(IUserDebugPath userPath)
			{
				if (userPath is null)
					return false;
				
				return myPathResolutionManager.Match(this, userPath);
			}

			public bool Equals(IUserDebugPath other)
			{
				if (ReferenceEquals(this, other))
					return true;
				
				if (other is null)
					return false;

				return Match(other);
			}

			public override string ToString()
			{
				return Path;
			}

			public override bool Equals(object obj)
			{
				// Only UserDebugPath instances can be equal here; any other IUserDebugPath returns
				// false.
				return obj is UserDebugPath other && Equals(other);
			}

			public override int GetHashCode()
			{
				return ShortName.GetHashCode();
			}
		}

		private class SimpleManagedSymbolUrl : SimpleSymbolUrl, IManagedSymbolUrl
		{
			public IPathResolutionManager PathResolutionManager { get; }

			public SimpleManagedSymbolUrl(
				[NotNull] string originUrl, [CanBeNull] ISymbolModuleInfo moduleInfo, [NotNull] IPathResolutionManager pathResolutionManager)
				: base(originUrl, moduleInfo)
			{
				PathResolutionManager = pathResolutionManager;
			}

			/// <summary>
			/// Copies the wrapped url's origin, short name and module info instead of recomputing
			/// the short name.
			/// </summary>
			public SimpleManagedSymbolUrl([NotNull] ISymbolUrl originUrl, [NotNull] IPathResolutionManager pathResolutionManager) : 
				base(originUrl.OriginUrl, originUrl.ShortName, originUrl.ModuleInfo)
			{
				PathResolutionManager = pathResolutionManager;
			}
		}

		/// <summary>
		/// Each public constructor sets one of SymbolUrl or UserPath, and the other starts null.
		/// </summary>
		protected class VirtualPathSymbolManagerBase : IVirtualPathSymbolManager
		{
			[NotNull] private readonly PathResolutionManager myPathResolutionManager;
			
			[CanBeNull] protected IManagedSymbolUrl SymbolUrl { get; }
			[CanBeNull] protected IUserDebugPath UserPath { get; private set; }

			public VirtualPathSymbolManagerBase([NotNull] IManagedSymbolUrl url, [NotNull] PathResolutionManager pathResolutionManager)
				: this(pathResolutionManager)
			{
				SymbolUrl = url;
			}

			public VirtualPathSymbolManagerBase([NotNull] IUserDebugPath userPath, [NotNull] PathResolutionManager pathResolutionManager)
				: this(pathResolutionManager)
			{
				UserPath = userPath;
			}
			
			private VirtualPathSymbolManagerBase([NotNull] PathResolutionManager pathResolutionManager)
			{
				myPathResolutionManager = pathResolutionManager;
			}

			/// <summary>
			/// Returns null for a manager built from a user path, because no reverse resolution is
			/// attempted.
			/// </summary>
			public virtual IManagedSymbolUrl TryGetSymbolUrl()
			{
				return SymbolUrl;
			}
			
			/// <summary>
			/// Resolves lazily and stores the result in UserPath, so later calls and Exists reuse
			/// it.
			/// </summary>
			public virtual IUserDebugPath ResolveBestUserPath()
			{
				if (UserPath != null)
					return UserPath;
				
				// ReSharper disable once AssignNullToNotNullAttribute
				return UserPath = DebugPathsUtils.ResolveUserPathOrConvertUrl(SymbolUrl);
			}

			public virtual IEnumerable<IManagedSymbolDocument> GetDocuments()
			{
				return EmptyArray<IManagedSymbolDocument>.Instance;
			}
			
			public virtual bool Exists()
			{
				var part = ResolveBestUserPath();
				// Checks the best user path through the manager's overridable Exists.
				return myPathResolutionManager.Exists(part.Path);
			}
		}
    }
}
