/*
 * Describes one custom attribute as an Rd message: its full name plus arrays of named arguments
 * and constructor arguments, all required to be non-null. Read and Write send the name, then the
 * named arguments, then the constructor arguments. Each array goes through a serializer built once
 * from the element type's own Read or Write. Equals compares both arrays element by element and
 * GetHashCode folds in their content hashes, so value semantics reach down to the nested argument
 * objects.
 */
using System;
using System.Linq;
using JetBrains.Collections;
using JetBrains.Rd;
using JetBrains.Rd.Base;
using JetBrains.Rd.Impl;
using JetBrains.Rd.Util;
// ReSharper disable UnusedVariable
// ReSharper disable InconsistentNaming

namespace JetBrains.Rider.FSharp.TypeProvidersProtocol.Client
{
  /// <summary>
  /// <p>Represents class schema:</p> 
  /// <code>
  /// [Packed, ToString, GenerateFromConstructor(isPublic: false)] class RdCustomAttributeData
  /// {
  ///     string fullName 
  ///     array instance RdCustomAttributeNamedArgument namedArguments 
  ///     array instance RdCustomAttributeTypedArgument constructorArguments 
  /// }   
  /// </code>
  /// </summary> 
  public sealed class RdCustomAttributeData : IPrintable, IEquatable<RdCustomAttributeData>
  {
    public string FullName {get; private set;}
    public RdCustomAttributeNamedArgument[] NamedArguments {get; private set;}
    public RdCustomAttributeTypedArgument[] ConstructorArguments {get; private set;}
    /// <summary>
    /// Empty arrays are allowed, as for an attribute with no arguments, but null for any of the
    /// three throws.
    /// </summary>
    public RdCustomAttributeData(string fullName, RdCustomAttributeNamedArgument[] namedArguments, RdCustomAttributeTypedArgument[] constructorArguments)
    {
      if (fullName == null) throw new ArgumentNullException("fullName");
      if (namedArguments == null) throw new ArgumentNullException("namedArguments");
      if (constructorArguments == null) throw new ArgumentNullException("constructorArguments");
      FullName = fullName;
      NamedArguments = namedArguments;
      ConstructorArguments = constructorArguments;
    }
    
    public void Deconstruct(out string fullName, out RdCustomAttributeNamedArgument[] namedArguments, out RdCustomAttributeTypedArgument[] constructorArguments)
    {
      fullName = FullName;
      namedArguments = NamedArguments;
      constructorArguments = ConstructorArguments;
    }
    
    
    public override bool Equals(object obj)
    {
      if (obj == null) return false;
      if (ReferenceEquals(this, obj)) return true;
      return obj.GetType() == GetType() && Equals((RdCustomAttributeData)obj);
    }
  
    public bool Equals(RdCustomAttributeData other)
    {
      if (other == null) return false;
      if (ReferenceEquals(this, other)) return true;
      // Arguments are compared by position, so the same named arguments listed in another order
      // make two attributes unequal. Each element is compared through its own Equals.
      return FullName == other.FullName && NamedArguments.SequenceEqual(other.NamedArguments) && ConstructorArguments.SequenceEqual(other.ConstructorArguments);
    }
    
    public override int GetHashCode()
    {
      unchecked
      {
        // Uses the same 31-based fold as the other messages. For an attribute whose three parts
        // hash to 1, 2 and 3, the result is ((1*31)+2)*31+3 = 1026.
        var hash = 0;
        hash = (hash * 31) + FullName.GetHashCode();
        hash = (hash * 31) + NamedArguments.ContentHashCode();
        hash = (hash * 31) + ConstructorArguments.ContentHashCode();
        return hash;
      }
    }
    
    public void Print(PrettyPrinter printer)
    {
      printer.Println("RdCustomAttributeData (");
      using (printer.IndentCookie()) 
      {
        printer.Print("fullName = "); FullName.PrintEx(printer); printer.Println();
        printer.Print("namedArguments = "); NamedArguments.PrintEx(printer); printer.Println();
        printer.Print("constructorArguments = "); ConstructorArguments.PrintEx(printer); printer.Println();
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
    /// Reading order must match Write: name, named arguments, then constructor arguments. The two
    /// arrays have different element types, so swapping them would misread the stream.
    /// </summary>
    public static CtxReadDelegate<RdCustomAttributeData> Read = (ctx, reader) =>
    {
      var fullName = reader.ReadString();
      var namedArguments = ReadRdCustomAttributeNamedArgumentArray(ctx, reader);
      var constructorArguments = ReadRdCustomAttributeTypedArgumentArray(ctx, reader);
      return new RdCustomAttributeData(fullName, namedArguments, constructorArguments);
    };
    
    /// <summary>
    /// Both array readers are static fields declared after Read. The lambda resolves them at call
    /// time, when they are already set.
    /// </summary>
    public static CtxReadDelegate<RdCustomAttributeNamedArgument[]> ReadRdCustomAttributeNamedArgumentArray = RdCustomAttributeNamedArgument.Read.Array();
    
    public static CtxReadDelegate<RdCustomAttributeTypedArgument[]> ReadRdCustomAttributeTypedArgumentArray = RdCustomAttributeTypedArgument.Read.Array();

    
    /// <summary>
    /// The value and its arrays must be non-null, which the constructor already ensures for any
    /// instance.
    /// </summary>
    public static CtxWriteDelegate<RdCustomAttributeData> Write = (ctx, writer, value) =>
    {
      writer.Write(value.FullName);
      WriteRdCustomAttributeNamedArgumentArray(ctx, writer, value.NamedArguments);
      WriteRdCustomAttributeTypedArgumentArray(ctx, writer, value.ConstructorArguments);
    };

    public static CtxWriteDelegate<RdCustomAttributeNamedArgument[]> WriteRdCustomAttributeNamedArgumentArray = RdCustomAttributeNamedArgument.Write.Array();

    public static CtxWriteDelegate<RdCustomAttributeTypedArgument[]> WriteRdCustomAttributeTypedArgumentArray = RdCustomAttributeTypedArgument.Write.Array();
  }
}
