/*
 * Describes where and how references get resolved: a resolution folder, an optional output file, a
 * message flag, the referenced assemblies and a temporary folder. Instances are immutable values
 * that compare by content. Static Read and Write delegates send them over an Rd connection in one
 * fixed field order. Only the output file may be null. The constructor rejects a null value for
 * each of the other reference fields, and the hash code and the serializers depend on that.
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
	/// <summary>
	/// Every string compares with ordinal ==, and the assembly list compares element by element
	/// rather than by array identity.
	/// </summary>
	public sealed class RdResolutionEnvironment : IPrintable, IEquatable<RdResolutionEnvironment>
	{
		public string ResolutionFolder {get; private set;}
		public string OutputFile {get; private set;}
		public bool ShowResolutionMessages {get; private set;}
		public string[] ReferencedAssemblies {get; private set;}
		public string TemporaryFolder {get; private set;}
		public RdResolutionEnvironment(string resolutionFolder, string outputFile, bool showResolutionMessages, string[] referencedAssemblies, string temporaryFolder)
		{
			// OutputFile is the only reference field without a null check, which is why the hash
			// and the wire format treat it as optional.
			if (resolutionFolder == null) throw new ArgumentNullException("resolutionFolder");
			if (referencedAssemblies == null) throw new ArgumentNullException("referencedAssemblies");
			if (temporaryFolder == null) throw new ArgumentNullException("temporaryFolder");
			
			ResolutionFolder = resolutionFolder;
			OutputFile = outputFile;
			ShowResolutionMessages = showResolutionMessages;
			// The array is kept by reference, so editing its elements later changes Equals and
			// GetHashCode results.
			ReferencedAssemblies = referencedAssemblies;
			TemporaryFolder = temporaryFolder;
		}
		public void Deconstruct(out string resolutionFolder, out string outputFile, out bool showResolutionMessages, out string[] referencedAssemblies, out string temporaryFolder)
		{
			resolutionFolder = ResolutionFolder;
			outputFile = OutputFile;
			showResolutionMessages = ShowResolutionMessages;
			referencedAssemblies = ReferencedAssemblies;
			temporaryFolder = TemporaryFolder;
		}
		
		public override bool Equals(object obj)
		{
			if (obj == null) return false;
			if (ReferenceEquals(this, obj)) return true;
			if (obj.GetType() != GetType()) return false;
			return Equals((RdResolutionEnvironment) obj);
		}
		
		public bool Equals(RdResolutionEnvironment other)
		{
			if (other == null) return false;
			if (ReferenceEquals(this, other)) return true;
			// SequenceEqual requires the same assemblies in the same order, so a reordered list
			// counts as a different environment.
			return ResolutionFolder == other.ResolutionFolder && OutputFile == other.OutputFile && ShowResolutionMessages == other.ShowResolutionMessages && ReferencedAssemblies.SequenceEqual(other.ReferencedAssemblies) && TemporaryFolder == other.TemporaryFolder;
		}
		public override int GetHashCode()
		{
			unchecked
			{
				var __r = 0;
				__r = __r * 31 + ResolutionFolder.GetHashCode();
				// OutputFile may be null, so a null one adds 0 to the hash instead of calling
				// GetHashCode on it.
				__r = __r * 31 + (OutputFile != null ? OutputFile.GetHashCode() : 0);
				__r = __r * 31 + ShowResolutionMessages.GetHashCode();
				// ContentHashCode hashes the array elements, which keeps the hash consistent with
				// the element-wise Equals.
				__r = __r * 31 + ReferencedAssemblies.ContentHashCode();
				__r = __r * 31 + TemporaryFolder.GetHashCode();
				return __r;
			}
		}
		public void Print(PrettyPrinter printer)
		{
			printer.Println("RdResolutionEnvironment (");
			// The indent cookie raises the indentation for the field lines and restores it when
			// disposed, before the closing parenthesis.
			using (printer.IndentCookie())
			{
				printer.Print("resolutionFolder = "); ResolutionFolder.PrintEx(printer); printer.Println();
				printer.Print("outputFile = "); OutputFile.PrintEx(printer); printer.Println();
				printer.Print("showResolutionMessages = "); ShowResolutionMessages.PrintEx(printer); printer.Println();
				printer.Print("referencedAssemblies = "); ReferencedAssemblies.PrintEx(printer); printer.Println();
				printer.Print("temporaryFolder = "); TemporaryFolder.PrintEx(printer); printer.Println();
			}
			printer.Print(")");
		}
		public override string ToString()
		{
			var printer = new SingleLinePrettyPrinter();
			Print(printer);
			return printer.ToString();
		}
		/// <summary>
		/// Wire order is resolutionFolder, outputFile (with a null marker), the flag, the string
		/// array, then temporaryFolder. It must match Write exactly, or later fields are read from
		/// the wrong bytes.
		/// </summary>
		public static CtxReadDelegate<RdResolutionEnvironment> Read = (ctx, reader) =>
		{
			var resolutionFolder = reader.ReadString();
			// The lambdas look up ReadStringNullable and ReadStringArray only when they run, so
			// declaring those fields after Read does not matter.
			var outputFile = ReadStringNullable(ctx, reader);
			var showResolutionMessages = reader.ReadBool();
			var referencedAssemblies = ReadStringArray(ctx, reader);
			var temporaryFolder = reader.ReadString();
			var _result = new RdResolutionEnvironment(resolutionFolder, outputFile, showResolutionMessages, referencedAssemblies, temporaryFolder);
			return _result;
		};
		/// <summary>
		/// Wraps the plain string reader so that it also carries a null value, for OutputFile.
		/// </summary>
		public static CtxReadDelegate<string> ReadStringNullable = SerializersEx.NullableClass(Serializers.ReadString);
		public static CtxReadDelegate<string[]> ReadStringArray = SerializersEx.Array(Serializers.ReadString);
		
		/// <summary>
		/// Mirrors Read field for field, and only OutputFile goes through the nullable wrapper.
		/// </summary>
		public static CtxWriteDelegate<RdResolutionEnvironment> Write = (ctx, writer, value) =>
		{
			writer.Write(value.ResolutionFolder);
			WriteStringNullable(ctx, writer, value.OutputFile);
			writer.Write(value.ShowResolutionMessages);
			WriteStringArray(ctx, writer, value.ReferencedAssemblies);
			writer.Write(value.TemporaryFolder);
		};
		public static CtxWriteDelegate<string> WriteStringNullable = SerializersEx.NullableClass(Serializers.WriteString);
		public static CtxWriteDelegate<string[]> WriteStringArray = SerializersEx.Array(Serializers.WriteString);
	}
}
