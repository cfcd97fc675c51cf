/*
 * Pairs a type tag with a string value as an immutable argument that can go over an Rd connection.
 * The tag travels as an int and the value as a string. Equality and hashing use both parts.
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
	public sealed class RdStaticArg : IPrintable, IEquatable<RdStaticArg>
	{
		public RdTypeName TypeName {get; private set;}
		public string Value {get; private set;}
		/// <summary>
		/// Only Value is checked for null, because TypeName is stored and sent as an int.
		/// </summary>
		public RdStaticArg(RdTypeName typeName, string value)
		{
			if (value == null) throw new ArgumentNullException("value");
			
			TypeName = typeName;
			Value = value;
		}
		public void Deconstruct(out RdTypeName typeName, out string value)
		{
			typeName = TypeName;
			value = Value;
		}
		
		public override bool Equals(object obj)
		{
			if (obj == null) return false;
			if (ReferenceEquals(this, obj)) return true;
			if (obj.GetType() != GetType()) return false;
			return Equals((RdStaticArg) obj);
		}
		
		public bool Equals(RdStaticArg other)
		{
			if (other == null) return false;
			if (ReferenceEquals(this, other)) return true;
			// Two arguments are equal only when both the tag and the exact string match, using
			// ordinal string comparison.
			return TypeName == other.TypeName && Value == other.Value;
		}
		public override int GetHashCode()
		{
			unchecked
			{
				var __r = 0;
				// The tag's int value feeds the hash directly. Example: a tag of 2 with a Value
				// hash h gives 2*31 + h = 62 + h.
				__r = __r * 31 + (int) TypeName;
				__r = __r * 31 + Value.GetHashCode();
				return __r;
			}
		}
		public void Print(PrettyPrinter printer)
		{
			printer.Println("RdStaticArg (");
			using (printer.IndentCookie())
			{
				printer.Print("typeName = "); TypeName.PrintEx(printer); printer.Println();
				printer.Print("value = "); Value.PrintEx(printer); printer.Println();
			}
			printer.Print(")");
		}
		public override string ToString()
		{
			var printer = new SingleLinePrettyPrinter();
			Print(printer);
			return printer.ToString();
		}
		public static CtxReadDelegate<RdStaticArg> Read = (ctx, reader) =>
		{
			// The int read here is cast straight back to RdTypeName, matching Write, which sends
			// the tag as (int).
			var typeName = (RdTypeName) reader.ReadInt();
			var value = reader.ReadString();
			var _result = new RdStaticArg(typeName, value);
			return _result;
		};
		
		public static CtxWriteDelegate<RdStaticArg> Write = (ctx, writer, value) =>
		{
			// Sends the tag first and the string second, the same order Read expects.
			writer.Write((int)value.TypeName);
			writer.Write(value.Value);
		};
	}
}
