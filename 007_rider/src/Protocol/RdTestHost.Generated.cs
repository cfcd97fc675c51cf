/*
 * Declares a bindable Rd node holding two remote calls that take no argument and answer with a
 * string. One is a runtime version query whose answer may be null, and the other is a dump whose
 * answer may not. The public constructor builds fresh calls. Read rebuilds the node from the wire,
 * restoring its RdId and each call in the order Write sends them.
 */
using System;
using System.Collections.Generic;
using JetBrains.Core;
using JetBrains.Rd;
using JetBrains.Rd.Base;
using JetBrains.Rd.Impl;
using JetBrains.Rd.Util;
using JetBrains.Rd.Tasks;
using JetBrains.Serialization;

namespace JetBrains.Rider.FSharp.TypeProvidersProtocol.Server
{
	public sealed class RdTestHost : RdBindableBase
	{
		/// <summary>
		/// Both calls are registered as named bindable children, so they take part in binding
		/// alongside this node.
		/// </summary>
		private RdTestHost(RdCall<Unit, string> runtimeVersion, RdCall<Unit, string> dump)
		{
			if (runtimeVersion == null) throw new ArgumentNullException("runtimeVersion");
			if (dump == null) throw new ArgumentNullException("dump");
			
			_RuntimeVersion = runtimeVersion;
			_Dump = dump;
			// Allows the runtime version call to answer with null, which fits its nullable string
			// serializers.
			_RuntimeVersion.ValueCanBeNull = true;
			BindableChildren.Add(new KeyValuePair<string, object>("runtimeVersion", _RuntimeVersion));
			BindableChildren.Add(new KeyValuePair<string, object>("dump", _Dump));
		}
		
		/// <summary>
		/// The runtime version call uses the nullable string reader and writer, while the dump uses
		/// the plain ones, so only the first may answer with null.
		/// </summary>
		public RdTestHost() : this(
			new RdCall<Unit, string>(Serializers.ReadVoid, Serializers.WriteVoid, ReadStringNullable, WriteStringNullable),
			new RdCall<Unit, string>(Serializers.ReadVoid, Serializers.WriteVoid, Serializers.ReadString, Serializers.WriteString)
		)
		{}
		
		private readonly RdCall<Unit, string> _RuntimeVersion;
		private readonly RdCall<Unit, string> _Dump;
		/// <summary>
		/// Callers get only the IRdCall interface, while Write needs the concrete RdCall fields.
		/// </summary>
		public IRdCall<Unit, string> RuntimeVersion => _RuntimeVersion;
		public IRdCall<Unit, string> Dump => _Dump;
		public override void Print(PrettyPrinter printer)
		{
			printer.Println("RdTestHost (");
			using (printer.IndentCookie())
			{
				printer.Print("runtimeVersion = "); _RuntimeVersion.PrintEx(printer); printer.Println();
				printer.Print("dump = "); _Dump.PrintEx(printer); printer.Println();
			}
			printer.Print(")");
		}
		public override string ToString()
		{
			var printer = new SingleLinePrettyPrinter();
			Print(printer);
			return printer.ToString();
		}
		public static CtxReadDelegate<RdTestHost> Read = (ctx, reader) =>
		{
			// The id comes first, then runtimeVersion, then dump. This order must stay the same as
			// Write, and each call must be read with the same serializers it was created with.
			var rdid = RdId.Read(reader);
			var runtimeVersion = RdCall<Unit, string>.Read(ctx, reader, Serializers.ReadVoid, Serializers.WriteVoid, ReadStringNullable, WriteStringNullable);
			var dump = RdCall<Unit, string>.Read(ctx, reader, Serializers.ReadVoid, Serializers.WriteVoid, Serializers.ReadString, Serializers.WriteString);
			// WithId gives the rebuilt node the id it had on the sending side.
			var _result = new RdTestHost(runtimeVersion, dump).WithId(rdid);
			return _result;
		};
		public static CtxReadDelegate<string> ReadStringNullable = SerializersEx.NullableClass(Serializers.ReadString);
		
		public static CtxWriteDelegate<RdTestHost> Write = (ctx, writer, value) =>
		{
			// Sends the node's own RdId before its children, which is what Read expects to find
			// first.
			value.RdId.Write(writer);
			RdCall<Unit, string>.Write(ctx, writer, value._RuntimeVersion);
			RdCall<Unit, string>.Write(ctx, writer, value._Dump);
		};
		public static CtxWriteDelegate<string> WriteStringNullable = SerializersEx.NullableClass(Serializers.WriteString);
		
	}
}
