/*
 * Holds a file's name component with its hash precomputed, so it can serve as a cheap dictionary
 * key when paths are grouped or matched.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Util;

namespace Debugger.Common.PathResolution
{
	public readonly struct ShortName : IEquatable<ShortName>
	{
		public readonly string Name;
		public readonly int HashCode;

		private ShortName([NotNull] string shortName)
		{
			Name = shortName;
			// Computed once, so GetHashCode and Equals can reject mismatches with an integer
			// comparison.
			HashCode = shortName.GetPlatformIndependentHashCode(false);
		}
		
		public static ShortName Create([NotNull] FileSystemPath path)
		{
			return new ShortName(path.Name);
		}
		
		public static ShortName Create([NotNull] string path)
		{
			return Create(FileSystemPath.TryParse(path));
		}

		public override bool Equals(object obj)
		{
			if (obj is null)
				return false;
			return obj is ShortName other && Equals(other);
		}

		public bool Equals(ShortName other)
		{
			// The hashes must match before the names are compared ignoring case, so the cheap
			// integer check short-circuits most mismatches.
			return HashCode == other.HashCode && StringComparer.InvariantCultureIgnoreCase.Equals(Name, other.Name);
		}

		public override int GetHashCode()
		{
			return HashCode;
		}

		public override string ToString()
		{
			return $"{Name}:{HashCode}";
		}
		
		public sealed class EqualityComparer : IEqualityComparer<ShortName>
		{
			public static IEqualityComparer<ShortName> Instance { get; } = new EqualityComparer();

			public bool Equals(ShortName x, ShortName y)
			{
				return x.Equals(y);
			}

			public int GetHashCode(ShortName obj)
			{
				return obj.HashCode;
			}
		}
	}
}
