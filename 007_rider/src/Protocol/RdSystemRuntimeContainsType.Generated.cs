/*
 * Wraps a single SystemRuntimeContainsTypeRef so it can travel as its own value over an Rd
 * connection. Equality, hashing, printing and serialization all defer to the wrapped reference.
 * The wire bytes are therefore exactly those the inner type's Write produces. The wrapped value
 * must not be null, so every operation can call into it directly.
 */
using System;
using JetBrains.Rd;
using JetBrains.Rd.Base;
using JetBrains.Rd.Impl;
using JetBrains.Rd.Util;
using JetBrains.Rd.Tasks;
using JetBrains.Serialization;

namespace JetBrains.Rider.FSharp.TypeProvidersProtocol.Server
{
	public sealed class RdSystemRuntimeContainsType : IPrintable, IEquatable<RdSystemRuntimeContainsType>
	{
		public SystemRuntimeContainsTypeRef SystemRuntimeContainsTypeRef {get; private set;}
		public RdSystemRuntimeContainsType(SystemRuntimeContainsTypeRef systemRuntimeContainsTypeRef)
		{
			// Equals, GetHashCode, Print and Write all use the wrapped value without null checks,
			// so a null one is refused here.
			if (systemRuntimeContainsTypeRef == null) throw new ArgumentNullException("systemRuntimeContainsTypeRef");
			
			SystemRuntimeContainsTypeRef = systemRuntimeContainsTypeRef;
		}
		public void Deconstruct(out SystemRuntimeContainsTypeRef systemRuntimeContainsTypeRef)
		{
			systemRuntimeContainsTypeRef = SystemRuntimeContainsTypeRef;
		}
		
		public override bool Equals(object obj)
		{
			if (obj == null) return false;
			if (ReferenceEquals(this, obj)) return true;
			if (obj.GetType() != GetType()) return false;
			return Equals((RdSystemRuntimeContainsType) obj);
		}
		
		public bool Equals(RdSystemRuntimeContainsType other)
		{
			if (other == null) return false;
			if (ReferenceEquals(this, other)) return true;
			// The static object.Equals returns true when both are null or the same reference, and
			// otherwise calls the inner type's Equals.
			return Equals(SystemRuntimeContainsTypeRef, other.SystemRuntimeContainsTypeRef);
		}
		public override int GetHashCode()
		{
			unchecked
			{
				var __r = 0;
				// The hash starts at 0, so the result is 0*31 + inner hash, which is just the
				// wrapped value's own hash.
				__r = __r * 31 + SystemRuntimeContainsTypeRef.GetHashCode();
				return __r;
			}
		}
		public void Print(PrettyPrinter printer)
		{
			printer.Println("RdSystemRuntimeContainsType (");
			using (printer.IndentCookie())
			{
				printer.Print("systemRuntimeContainsTypeRef = "); SystemRuntimeContainsTypeRef.PrintEx(printer); printer.Println();
			}
			printer.Print(")");
		}
		public override string ToString()
		{
			var printer = new SingleLinePrettyPrinter();
			Print(printer);
			return printer.ToString();
		}
		public static CtxReadDelegate<RdSystemRuntimeContainsType> Read = (ctx, reader) =>
		{
			// Qualifying with the namespace makes this name the type's static Read rather than the
			// property of the same name. No extra bytes are read for the wrapper itself.
			var systemRuntimeContainsTypeRef = TypeProvidersProtocol.Server.SystemRuntimeContainsTypeRef.Read(ctx, reader);
			var _result = new RdSystemRuntimeContainsType(systemRuntimeContainsTypeRef);
			return _result;
		};
		
		public static CtxWriteDelegate<RdSystemRuntimeContainsType> Write = (ctx, writer, value) =>
		{
			// Writes nothing but the inner value, the counterpart of Read, which reads nothing but
			// the inner value.
			TypeProvidersProtocol.Server.SystemRuntimeContainsTypeRef.Write(ctx, writer, value.SystemRuntimeContainsTypeRef);
		};
	}
}
