/*
 * Holds a flag and a byte array as an immutable value that can cross an Rd protocol connection. It
 * compares by content, prints itself, and its static Read and Write delegates fix its wire layout.
 */
using System;
using System.Linq;
using JetBrains.Collections;
using JetBrains.Rd;
using JetBrains.Rd.Base;
using JetBrains.Rd.Impl;
using JetBrains.Rd.Util;
using JetBrains.Rd.Tasks;
using JetBrains.Serialization;

namespace JetBrains.Rider.FSharp.TypeProvidersProtocol.Server
{
	public sealed class RdPublicKey : IPrintable, IEquatable<RdPublicKey>
	{
		public bool IsKey {get; private set;}
		public byte[] Data {get; private set;}
		public RdPublicKey(bool isKey, byte[] data)
		{
			// Data is the only reference field, so rejecting null here lets Equals, GetHashCode
			// and Write use it without null checks.
			if (data == null) throw new ArgumentNullException("data");
			
			IsKey = isKey;
			// The caller's array is stored as given, so changing its bytes later also changes
			// equality and the hash.
			Data = data;
		}
		public void Deconstruct(out bool isKey, out byte[] data)
		{
			isKey = IsKey;
			data = Data;
		}
		
		public override bool Equals(object obj)
		{
			if (obj == null) return false;
			if (ReferenceEquals(this, obj)) return true;
			if (obj.GetType() != GetType()) return false;
			return Equals((RdPublicKey) obj);
		}
		
		public bool Equals(RdPublicKey other)
		{
			if (other == null) return false;
			if (ReferenceEquals(this, other)) return true;
			// Arrays are compared byte by byte, so two keys built from separate arrays holding the
			// same bytes are equal.
			return IsKey == other.IsKey && Data.SequenceEqual(other.Data);
		}
		public override int GetHashCode()
		{
			unchecked
			{
				var __r = 0;
				// Example: IsKey true adds 1, giving 0*31 + 1 = 1; the next step then yields 31
				// plus the content hash of Data.
				__r = __r * 31 + IsKey.GetHashCode();
				__r = __r * 31 + Data.ContentHashCode();
				return __r;
			}
		}
		public void Print(PrettyPrinter printer)
		{
			printer.Println("RdPublicKey (");
			using (printer.IndentCookie())
			{
				printer.Print("isKey = "); IsKey.PrintEx(printer); printer.Println();
				printer.Print("data = "); Data.PrintEx(printer); printer.Println();
			}
			printer.Print(")");
		}
		public override string ToString()
		{
			var printer = new SingleLinePrettyPrinter();
			Print(printer);
			return printer.ToString();
		}
		public static CtxReadDelegate<RdPublicKey> Read = (ctx, reader) =>
		{
			// Reads the fields in the order Write sends them, the flag first and then the byte
			// array.
			var isKey = reader.ReadBool();
			var data = Serializers.ReadByteArray(ctx, reader);
			var _result = new RdPublicKey(isKey, data);
			return _result;
		};
		
		public static CtxWriteDelegate<RdPublicKey> Write = (ctx, writer, value) =>
		{
			writer.Write(value.IsKey);
			Serializers.WriteByteArray(ctx, writer, value.Data);
		};
	}
}
