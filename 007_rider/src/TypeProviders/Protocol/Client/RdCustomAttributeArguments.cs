/*
 * Defines two immutable value types for custom-attribute arguments sent over the protocol. A typed
 * argument holds a type name and an optional static value, and a named argument pairs a member
 * name with a required typed argument. Both compare and hash by content. Their static Read and
 * Write delegates serialize fields in one fixed order, and the named argument nests the typed
 * argument's delegates, so a change to the typed layout changes both.
 */
using System;
using System.Linq;
using JetBrains.Collections;
using JetBrains.Rd;
using JetBrains.Rd.Base;
using JetBrains.Rd.Impl;
using JetBrains.Rd.Util;
using JetBrains.Rider.FSharp.TypeProvidersProtocol.Server;
// ReSharper disable UnusedVariable
// ReSharper disable InconsistentNaming

namespace JetBrains.Rider.FSharp.TypeProvidersProtocol.Client
{
  /// <summary>
  /// <p>Represents class schema:</p> 
  /// <code>
  /// [Packed, ToString, GenerateFromConstructor(isPublic: false)] class RdCustomAttributeTypedArgument
  /// {
  ///     string typeName 
  ///     nullable instance RdStaticArg value 
  /// }   
  /// </code>
  /// </summary> 
  public sealed class RdCustomAttributeTypedArgument : IPrintable, IEquatable<RdCustomAttributeTypedArgument>
  {
    /// <summary>
    /// Required, because the constructor rejects null; this lets GetHashCode call
    /// TypeName.GetHashCode without a check.
    /// </summary>
    public string TypeName {get; private set;}
    /// <summary>
    /// May be null; equality, hashing and serialization all handle a missing value.
    /// </summary>
    public RdStaticArg Value {get; private set;}
    public RdCustomAttributeTypedArgument(string typeName, RdStaticArg value)
    {
      if (typeName == null) throw new ArgumentNullException("typeName");
      TypeName = typeName;
      Value = value;
    }
    
    /// <summary>
    /// Enables positional deconstruction such as var (name, value) = argument;.
    /// </summary>
    public void Deconstruct(out string typeName, out RdStaticArg value)
    {
      typeName = TypeName;
      value = Value;
    }
    
    public override bool Equals(object obj)
    {
      if (obj == null) return false;
      if (ReferenceEquals(this, obj)) return true;
      // The class is sealed, so the type check matches only another RdCustomAttributeTypedArgument
      // before the typed overload runs.
      return obj.GetType() == GetType() && Equals((RdCustomAttributeTypedArgument) obj);
    }
    
    public bool Equals(RdCustomAttributeTypedArgument other)
    {
      if (other == null) return false;
      if (ReferenceEquals(this, other)) return true;
      // The static object.Equals treats two null Values as equal and otherwise defers to
      // RdStaticArg's own Equals.
      return TypeName == other.TypeName && Equals(Value, other.Value);
    }
    
    public override int GetHashCode()
    {
      unchecked
      {
        // Fields are folded in with the multiplier 31. For example, a TypeName hash of 5 and a
        // null Value give 5 * 31 + 0 = 155, and unchecked lets large hashes wrap instead of
        // throwing.
        var hash = 0;
        hash = (hash * 31) + TypeName.GetHashCode();
        hash = (hash * 31) + (Value != null ? Value.GetHashCode() : 0);
        return hash;
      }
    }
    
    public void Print(PrettyPrinter printer)
    {
      printer.Println("RdCustomAttributeTypedArgument (");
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
    
    /// <summary>
    /// Fields are read in the order Write emits them, the type name and then the nullable value, so
    /// reordering either delegate alone breaks round-trips.
    /// </summary>
    public static CtxReadDelegate<RdCustomAttributeTypedArgument> Read = (ctx, reader) =>
    {
      var typeName = reader.ReadString();
      var value = ReadRdStaticArgNullable(ctx, reader);
      return new RdCustomAttributeTypedArgument(typeName, value);
    };
    /// <summary>
    /// Wraps RdStaticArg's reader so that a null Value written by WriteRdStaticArgNullable reads
    /// back as null; Read looks this field up only when it runs, so declaring it after Read is
    /// harmless.
    /// </summary>
    public static CtxReadDelegate<RdStaticArg> ReadRdStaticArgNullable = RdStaticArg.Read.NullableClass();
    
    public static CtxWriteDelegate<RdCustomAttributeTypedArgument> Write = (ctx, writer, value) =>
    {
      writer.Write(value.TypeName);
      WriteRdStaticArgNullable(ctx, writer, value.Value);
    };
    public static CtxWriteDelegate<RdStaticArg> WriteRdStaticArgNullable = RdStaticArg.Write.NullableClass();
  }

  /// <summary>
  /// <p>Represents class schema:</p> 
  /// <code>
  /// [Packed, ToString, GenerateFromConstructor(isPublic: false)] class RdCustomAttributeNamedArgument
  /// {
  ///     string memberName 
  ///     instance RdCustomAttributeTypedArgument typedValue 
  /// }   
  /// </code>
  /// </summary> 
  public sealed class RdCustomAttributeNamedArgument : IPrintable, IEquatable<RdCustomAttributeNamedArgument>
  {
    public string MemberName {get; private set;}
    public RdCustomAttributeTypedArgument TypedValue {get; private set;}
    public RdCustomAttributeNamedArgument(string memberName, RdCustomAttributeTypedArgument typedValue)
    {
      if (memberName == null) throw new ArgumentNullException("memberName");
      // Unlike the typed argument's Value, the nested typed argument is required.
      if (typedValue == null) throw new ArgumentNullException("typedValue");
      MemberName = memberName;
      TypedValue = typedValue;
    }
    
    public void Deconstruct(out string memberName, out RdCustomAttributeTypedArgument typedValue)
    {
      memberName = MemberName;
      typedValue = TypedValue;
    }
    
    public override bool Equals(object obj)
    {
      if (obj == null) return false;
      if (ReferenceEquals(this, obj)) return true;
      return obj.GetType() == GetType() && Equals((RdCustomAttributeNamedArgument) obj);
    }
    
    public bool Equals(RdCustomAttributeNamedArgument other)
    {
      if (other == null) return false;
      if (ReferenceEquals(this, other)) return true;
      // Defers to RdCustomAttributeTypedArgument.Equals, so two named arguments match only when
      // the member name and the nested type name and value all match.
      return MemberName == other.MemberName && Equals(TypedValue, other.TypedValue);
    }
    
    public override int GetHashCode()
    {
      unchecked
      {
        var hash = 0;
        hash = (hash * 31) + MemberName.GetHashCode();
        // No null check is needed because the constructor rejected a null TypedValue.
        hash = (hash * 31) + TypedValue.GetHashCode();
        return hash;
      }
    }
    
    public void Print(PrettyPrinter printer)
    {
      printer.Println("RdCustomAttributeNamedArgument (");
      using (printer.IndentCookie())
      {
        printer.Print("memberName = "); MemberName.PrintEx(printer); printer.Println();
        printer.Print("typedValue = "); TypedValue.PrintEx(printer); printer.Println();
      }
      printer.Print(")");
    }
    
    public override string ToString()
    {
      var printer = new SingleLinePrettyPrinter();
      Print(printer);
      return printer.ToString();
    }
    
    public static CtxReadDelegate<RdCustomAttributeNamedArgument> Read = (ctx, reader) =>
    {
      var memberName = reader.ReadString();
      // Reads the nested typed argument inline with its own delegate and no null marker, which
      // matches Write below.
      var typedValue = RdCustomAttributeTypedArgument.Read(ctx, reader);
      return new RdCustomAttributeNamedArgument(memberName, typedValue);
    };
    
    public static CtxWriteDelegate<RdCustomAttributeNamedArgument> Write = (ctx, writer, value) =>
    {
      writer.Write(value.MemberName);
      RdCustomAttributeTypedArgument.Write(ctx, writer, value.TypedValue);
    };
  }
}
