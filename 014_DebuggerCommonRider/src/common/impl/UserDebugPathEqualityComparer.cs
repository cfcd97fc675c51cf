/*
 * Lets dictionaries key IUserDebugPath values by Match instead of by reference; hashing defers to
 * the path's own GetHashCode, which must agree with Match.
 */
using System.Collections.Generic;

namespace Debugger.Common.PathResolution
{
	public class UserDebugPathEqualityComparer : IEqualityComparer<IUserDebugPath>
	{
		public static UserDebugPathEqualityComparer Instance { get; } = new UserDebugPathEqualityComparer();

		public bool Equals(IUserDebugPath x, IUserDebugPath y)
		{
			if (ReferenceEquals(x, y))
				return true;
			
			if (x is null || y is null)
				return false;
			
			return x.Match(y);
		}

		public int GetHashCode(IUserDebugPath obj)
		{
			return obj.GetHashCode();
		}
	}
}
