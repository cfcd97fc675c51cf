/*
 * Carries one namespace of provided types as a value that can be sent over the Rd protocol: a
 * nullable name, an array of nested namespaces, and an int array for its types. Read and Write
 * serialize these three fields in that order. They call the nested-namespace array serializers,
 * which call them back, so nesting of any depth is handled. Equality and hashing compare contents,
 * so two trees decoded separately from the same data are equal.
 */
using System;
using System.Linq;
using JetBrains.Collections;
using JetBrains.Collections.Viewable;
using JetBrains.Diagnostics;
using JetBrains.Rd;
using JetBrains.Rd.Base;
using JetBrains.Rd.Impl;
using JetBrains.Rd.Tasks;
using JetBrains.Rd.Util;
using JetBrains.Serialization;
using JetBrains.Util;
namespace JetBrains.Rider.FSharp.TypeProvidersProtocol.Server
{
  public sealed class RdProvidedNamespace : IPrintable, IEquatable<RdProvidedNamespace>
  {
    public static CtxReadDelegate<RdProvidedNamespace> Read = (ctx, reader) =>
    {
      var name = ReadStringNullable(ctx, reader);
      var nestedNamespaces = ReadRdProvidedNamespaceArray(ctx, reader);
      var types = Serializers.ReadIntArray(ctx, reader);
      return new RdProvidedNamespace(name, nestedNamespaces, types);
    };

    public static CtxReadDelegate<string> ReadStringNullable = SerializersEx.NullableClass(Serializers.ReadString);

    /// <summary>
    /// Built from Read, which is declared above. Static fields initialize in text order, so moving
    /// this line above Read would hand a null delegate to Array.
    /// </summary>
    public static CtxReadDelegate<RdProvidedNamespace[]> ReadRdProvidedNamespaceArray = SerializersEx.Array(Read);

    public static CtxWriteDelegate<RdProvidedNamespace> Write = (ctx, writer, value) =>
    {
      WriteStringNullable(ctx, writer, value.Name);
      WriteRdProvidedNamespaceArray(ctx, writer, value.NestedNamespaces);
      Serializers.WriteIntArray(ctx, writer, value.Types);
    };

    public static CtxWriteDelegate<string> WriteStringNullable = SerializersEx.NullableClass(Serializers.WriteString);

    /// <summary>
    /// Follows the same order rule as the read array: Write must be initialized before this line.
    /// </summary>
    public static CtxWriteDelegate<RdProvidedNamespace[]> WriteRdProvidedNamespaceArray = SerializersEx.Array(Write);

    public string Name { get; private set; }

    public RdProvidedNamespace[] NestedNamespaces { get; private set; }

    public int[] Types { get; private set; }

    //constructor
    public RdProvidedNamespace(string name, RdProvidedNamespace[] nestedNamespaces, int[] types)
    {
      // Name may be null, since it is serialized as nullable, but both arrays are required; a
      // namespace with no children or types uses empty arrays.
      if (nestedNamespaces == null)
        throw new ArgumentNullException(nameof(nestedNamespaces));
      if (types == null)
        throw new ArgumentNullException(nameof(types));
      Name = name;
      NestedNamespaces = nestedNamespaces;
      Types = types;
    }

    public void Deconstruct(out string name, out RdProvidedNamespace[] nestedNamespaces, out int[] types)
    {
      name = this.Name;
      nestedNamespaces = this.NestedNamespaces;
      types = this.Types;
    }

    //equals trait
    public override bool Equals(object obj)
    {
      if (ReferenceEquals(null, obj))
        return false;
      if (ReferenceEquals(this, obj))
        return true;
      if (obj.GetType() != GetType())
        return false;
      return Equals((RdProvidedNamespace) obj);
    }

    public bool Equals(RdProvidedNamespace other)
    {
      if (ReferenceEquals(null, other))
        return false;
      if (ReferenceEquals(this, other))
        return true;
      // SequenceEqual calls Equals on each nested namespace, so the comparison recurses through
      // the whole tree. Arrays must match element by element in the same order.
      return Equals(Name, other.Name) && NestedNamespaces.SequenceEqual(other.NestedNamespaces) &&
             Types.SequenceEqual(other.Types);
    }

    //hash code trait
    public override int GetHashCode()
    {
      unchecked
      {
        var hash = 0;
        // Each step multiplies by 31 and adds the next part. For example, a null name gives 0,
        // then 0*31 plus the nested hash, then that times 31 plus the types hash. unchecked lets
        // overflow wrap instead of throwing.
        hash = hash * 31 + (Name != null ? Name.GetHashCode() : 0);
        hash = hash * 31 + NestedNamespaces.ContentHashCode();
        hash = hash * 31 + Types.ContentHashCode();
        return hash;
      }
    }

    //pretty print
    public void Print(PrettyPrinter printer)
    {
      printer.Println("RdProvidedNamespace (");
      using (printer.IndentCookie())
      {
        printer.Print("name = ");
        Name.PrintEx(printer);
        printer.Println();
        printer.Print("nestedNamespaces = ");
        NestedNamespaces.PrintEx(printer);
        printer.Println();
        printer.Print("types = ");
        Types.PrintEx(printer);
        printer.Println();
      }

      printer.Print(")");
    }

    //toString
    public override string ToString()
    {
      var printer = new SingleLinePrettyPrinter();
      this.Print(printer);
      return printer.ToString();
    }
  }
}
