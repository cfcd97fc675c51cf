/*
 * Wraps an int Id as a protocol value. Equality and hashing look only at Id and the exact type.
 * Print writes the value over several lines and ToString on one, and Read and Write carry just the
 * int.
 */
using System;
using JetBrains.Rd;
using JetBrains.Rd.Base;
using JetBrains.Rd.Impl;
using JetBrains.Rd.Util;

namespace JetBrains.Rider.FSharp.TypeProvidersProtocol.Server
{
	/// <summary>
	/// <p>Refers to the function, held by the calling side, that tells whether the system runtime contains a type</p>
	/// </summary>
	public sealed class SystemRuntimeContainsTypeRef : IPrintable, IEquatable<SystemRuntimeContainsTypeRef>
	{
		public int Id {get; private set;}
		public SystemRuntimeContainsTypeRef(int id)
		{
			Id = id;
		}
		
		public void Deconstruct(out int id)
		{
			id = Id;
		}
		
		public override bool Equals(object obj)
		{
			if (obj == null) return false;
			if (ReferenceEquals(this, obj)) return true;
			// The type test comes before the cast, so an object of another type gives false
			// instead of an exception.
			return obj.GetType() == GetType() && Equals((SystemRuntimeContainsTypeRef) obj);
		}
		
		public bool Equals(SystemRuntimeContainsTypeRef other)
		{
			if (other == null) return false;
			if (ReferenceEquals(this, other)) return true;
			return Id == other.Id;
		}
		
		public override int GetHashCode()
		{
			unchecked
			{
				var hash = 0;
				// For Id 7 the hash is 0 * 31 + 7 = 7, since an int hashes to its own value;
				// unchecked stops a checked build from throwing on overflow.
				hash = (hash * 31) + Id.GetHashCode();
				return hash;
			}
		}
		
		public void Print(PrettyPrinter printer)
		{
			printer.Println("SystemRuntimeContainsTypeRef (");
			using (printer.IndentCookie())
			{
				printer.Print("id = "); Id.PrintEx(printer); printer.Println();
			}
			printer.Print(")");
		}
		
		public override string ToString()
		{
			// Gives the same text as Print, without line breaks.
			var printer = new SingleLinePrettyPrinter();
			Print(printer);
			return printer.ToString();
		}
		
		public static CtxReadDelegate<SystemRuntimeContainsTypeRef> Read = (ctx, reader) =>
		{
			var id = reader.ReadInt();
			return new SystemRuntimeContainsTypeRef(id);
		};
		
		public static CtxWriteDelegate<SystemRuntimeContainsTypeRef> Write = (ctx, writer, value) =>
		{
			writer.Write(value.Id);
		};
	}
}
