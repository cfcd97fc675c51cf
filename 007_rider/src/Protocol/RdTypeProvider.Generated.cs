/*
 * Describes a type provider as an immutable value with an int entity id, an optional name and a
 * required full name. It compares by all three fields. The static Read and Write delegates give it
 * a fixed wire layout on an Rd connection, with a null marker for Name only.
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
	public sealed class RdTypeProvider : IPrintable, IEquatable<RdTypeProvider>
	{
		public int EntityId {get; private set;}
		public string Name {get; private set;}
		public string FullName {get; private set;}
		/// <summary>
		/// FullName is checked for null but Name is not, which is why only Name gets null-safe
		/// hashing and the nullable serializer.
		/// </summary>
		public RdTypeProvider(int entityId, string name, string fullName)
		{
			if (fullName == null) throw new ArgumentNullException("fullName");
			
			EntityId = entityId;
			Name = name;
			FullName = fullName;
		}
		public void Deconstruct(out int entityId, out string name, out string fullName)
		{
			entityId = EntityId;
			name = Name;
			fullName = FullName;
		}
		
		public override bool Equals(object obj)
		{
			if (obj == null) return false;
			if (ReferenceEquals(this, obj)) return true;
			if (obj.GetType() != GetType()) return false;
			return Equals((RdTypeProvider) obj);
		}
		
		public bool Equals(RdTypeProvider other)
		{
			if (other == null) return false;
			if (ReferenceEquals(this, other)) return true;
			// All three fields must match. Names compare with ordinal string equality, and two
			// null Names count as equal.
			return EntityId == other.EntityId && Name == other.Name && FullName == other.FullName;
		}
		public override int GetHashCode()
		{
			unchecked
			{
				var __r = 0;
				// Example: EntityId 5 with Name null gives 0*31 + 5 = 5, then 5*31 + 0 = 155, then
				// 155*31 + h = 4805 + h, where h is FullName's hash.
				__r = __r * 31 + EntityId.GetHashCode();
				__r = __r * 31 + (Name != null ? Name.GetHashCode() : 0);
				__r = __r * 31 + FullName.GetHashCode();
				return __r;
			}
		}
		public void Print(PrettyPrinter printer)
		{
			printer.Println("RdTypeProvider (");
			using (printer.IndentCookie())
			{
				printer.Print("entityId = "); EntityId.PrintEx(printer); printer.Println();
				printer.Print("name = "); Name.PrintEx(printer); printer.Println();
				printer.Print("fullName = "); FullName.PrintEx(printer); printer.Println();
			}
			printer.Print(")");
		}
		public override string ToString()
		{
			var printer = new SingleLinePrettyPrinter();
			Print(printer);
			return printer.ToString();
		}
		public static CtxReadDelegate<RdTypeProvider> Read = (ctx, reader) =>
		{
			// Reads entityId, then Name with its null marker, then FullName, in the same order
			// Write sends them.
			var entityId = reader.ReadInt();
			var name = ReadStringNullable(ctx, reader);
			var fullName = reader.ReadString();
			var _result = new RdTypeProvider(entityId, name, fullName);
			return _result;
		};
		public static CtxReadDelegate<string> ReadStringNullable = SerializersEx.NullableClass(Serializers.ReadString);
		
		public static CtxWriteDelegate<RdTypeProvider> Write = (ctx, writer, value) =>
		{
			writer.Write(value.EntityId);
			// Name goes through the nullable wrapper, while FullName is written as a plain string
			// because it can never be null.
			WriteStringNullable(ctx, writer, value.Name);
			writer.Write(value.FullName);
		};
		public static CtxWriteDelegate<string> WriteStringNullable = SerializersEx.NullableClass(Serializers.WriteString);
		
	}
}
