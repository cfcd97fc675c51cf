/*
 * Resolves a user path to one of a fixed set of symbol urls indexed by short name, and caches each
 * answer per user path. The cache is cleared whenever the manager reports updated resolvers, and
 * the map and cache are both emptied when the lifetime ends.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Debugger.Common.ManagedSymbols;
using Debugger.Common.Utils;
using JetBrains.Annotations;
using JetBrains.Collections.Viewable;
using JetBrains.Core;
using JetBrains.Lifetimes;
using JetBrains.Util;

namespace Debugger.Common.PathResolution
{
	public partial class UserPathToSymbolResolver : IUserPathToSymbolResolver
	{
		private readonly Lifetime myLifetime;
		private readonly IPathResolutionManager myPathResolutionManager;
		private readonly OneToSetMap<ShortName, ISymbolUrl> myMap;
		private readonly ConcurrentDictionary<IUserDebugPath, IManagedSymbolUrl> myCache;

		public int Priority { get; }
		public ISignal<Unit> Changed { get; } = new Signal<Unit>();

		public UserPathToSymbolResolver(Lifetime lifetime, [NotNull] IPathResolutionManager pathResolutionManager,
		                                [NotNull] [ItemNotNull] IEnumerable<ISymbolUrl> urls)
		{
			myLifetime = lifetime;
			myPathResolutionManager = pathResolutionManager;
			myMap = new OneToSetMap<ShortName, ISymbolUrl>();
			myCache = new ConcurrentDictionary<IUserDebugPath, IManagedSymbolUrl>(UserDebugPathEqualityComparer.Instance);
			
			foreach (var url in urls)
				myMap.Add(url.ShortName, url);
			
			pathResolutionManager.ResolversUpdated.Advise(lifetime, _ => myCache.Clear());
			
			lifetime.OnTermination(
				() =>
				{
					myMap.Clear();
					myCache.Clear();
				});
		}
		
		public IManagedSymbolUrl TryResolve(IUserDebugPath userPath)
		{
			return myCache.GetOrAdd(userPath, TryGetMatchedSymbolUrlNoCache);
		}

		/// <summary>
		/// Counts matching trailing characters, with any slash equal to any other slash. Example:
		/// the origin C:\src\a.cs against /home/src/a.cs matches backwards through src\a.cs and
		/// stops at ':' against 'e', returning 9.
		/// </summary>
		internal static int LongestCommonSuffixLength(ISymbolUrl url, IUserDebugPath userPath)
		{
			string path = userPath.Path;
			string actual = url.OriginUrl;
			
			var lengthOfComparing = Math.Min(actual.Length, path.Length);

			for (var i = 0; i < lengthOfComparing; i++)
			{
				var c1 = actual[actual.Length - i - 1];
				var c2 = path[path.Length - i - 1];

				if (c1 == c2)
					continue;

				if (!IsSlash(c1) || !IsSlash(c2))
					return i;
			}

			// Reached when the shorter string, slashes aside, is entirely a suffix of the longer
			// one.
			return lengthOfComparing;
		}
		
		internal static bool IsSlash(char symbol) => symbol == '/' || symbol == '\\';
	}
}
