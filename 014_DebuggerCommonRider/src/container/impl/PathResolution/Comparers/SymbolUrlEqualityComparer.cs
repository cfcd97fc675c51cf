/*
 * Lets dictionaries key ISymbolUrl values by Match, so urls that match count as the same key;
 * hashing defers to the url's own GetHashCode.
 */
using System.Collections.Generic;

using Debugger.Common.ManagedSymbols;

namespace Debugger.Common.PathResolution
{
	public class SymbolUrlEqualityComparer : IEqualityComparer<ISymbolUrl>
	{
		public static SymbolUrlEqualityComparer Instance { get; } = new SymbolUrlEqualityComparer();

		public bool Equals(ISymbolUrl x, ISymbolUrl y)
		{
			if (ReferenceEquals(x, y))
				return true;
			
			if (x is null || y is null)
				return false;
			
			return x.Match(y);
		}

		public int GetHashCode(ISymbolUrl obj)
		{
			return obj.GetHashCode();
		}
	}
}
