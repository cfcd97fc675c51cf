/*
 * Carries the description of one parameter as an immutable value for the Rd protocol: name, in,
 * out and optional flags, the parameter type as an int, a raw default value, a flag for whether a
 * default exists, and custom attributes. Read and Write move these eight fields in one fixed
 * order, with the name, default value and attribute array each encoded as nullable. Equals and
 * GetHashCode compare by content and accept null in each nullable field. Print gives a
 * field-by-field dump that ToString puts on one line.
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
using JetBrains.Rider.FSharp.TypeProvidersProtocol.Client;
namespace JetBrains.Rider.FSharp.TypeProvidersProtocol.Server
{
  public sealed class RdProvidedParameterInfo : IPrintable, IEquatable<RdProvidedParameterInfo>
  {
    /// <summary>
    /// Fields are read in exactly the order Write emits them. The booleans and the int go straight
    /// through the reader, while the three reference fields use the nullable wrappers declared
    /// below.
    /// </summary>
    public static CtxReadDelegate<RdProvidedParameterInfo> Read = (ctx, reader) =>
    {
      var name = ReadStringNullable(ctx, reader);
      var isIn = reader.ReadBool();
      var isOut = reader.ReadBool();
      var isOptional = reader.ReadBool();
      var parameterType = reader.ReadInt();
      // The default value and its presence flag are separate fields on the wire, so each arrives
      // as sent and neither is derived from the other.
      var rawDefaultValue = ReadRdStaticArgNullable(ctx, reader);
      var hasDefaultValue = reader.ReadBool();
      var customAttributes = ReadRdCustomAttributeDataArrayNullable(ctx, reader);
      return new RdProvidedParameterInfo(name, isIn, isOut, isOptional, parameterType, rawDefaultValue,
        hasDefaultValue, customAttributes);
    };

    public static CtxReadDelegate<string> ReadStringNullable = SerializersEx.NullableClass(Serializers.ReadString);

    public static CtxReadDelegate<RdStaticArg> ReadRdStaticArgNullable =
      SerializersEx.NullableClass(RdStaticArg.Read);

    /// <summary>
    /// The nullable wrapper sits around the array serializer, so a missing attribute list stays
    /// null on the other side instead of becoming an empty array.
    /// </summary>
    public static CtxReadDelegate<RdCustomAttributeData[]> ReadRdCustomAttributeDataArrayNullable =
      SerializersEx.NullableClass(SerializersEx.Array(RdCustomAttributeData.Read));

    public static CtxWriteDelegate<RdProvidedParameterInfo> Write = (ctx, writer, value) =>
    {
      WriteStringNullable(ctx, writer, value.Name);
      writer.Write(value.IsIn);
      writer.Write(value.IsOut);
      writer.Write(value.IsOptional);
      writer.Write(value.ParameterType);
      WriteRdStaticArgNullable(ctx, writer, value.RawDefaultValue);
      writer.Write(value.HasDefaultValue);
      WriteRdCustomAttributeDataArrayNullable(ctx, writer, value.CustomAttributes);
    };

    public static CtxWriteDelegate<string> WriteStringNullable = SerializersEx.NullableClass(Serializers.WriteString);

    public static CtxWriteDelegate<RdStaticArg> WriteRdStaticArgNullable =
      SerializersEx.NullableClass(RdStaticArg.Write);

    public static CtxWriteDelegate<RdCustomAttributeData[]> WriteRdCustomAttributeDataArrayNullable =
      SerializersEx.NullableClass(SerializersEx.Array(RdCustomAttributeData.Write));

    public string Name { get; private set; }

    public bool IsIn { get; private set; }

    public bool IsOut { get; private set; }

    public bool IsOptional { get; private set; }

    public int ParameterType { get; private set; }

    public RdStaticArg RawDefaultValue { get; private set; }

    public bool HasDefaultValue { get; private set; }

    public RdCustomAttributeData[] CustomAttributes { get; private set; }

    //constructor
    public RdProvidedParameterInfo(string name, bool isIn, bool isOut, bool isOptional, int parameterType,
      RdStaticArg rawDefaultValue, bool hasDefaultValue, RdCustomAttributeData[] customAttributes)
    {
      Name = name;
      IsIn = isIn;
      IsOut = isOut;
      IsOptional = isOptional;
      ParameterType = parameterType;
      RawDefaultValue = rawDefaultValue;
      HasDefaultValue = hasDefaultValue;
      CustomAttributes = customAttributes;
    }

    /// <summary>
    /// Hands out the fields in constructor order, so a parameter can be taken apart positionally in
    /// the same order it is built.
    /// </summary>
    public void Deconstruct(out string name, out bool isIn, out bool isOut, out bool isOptional, out int parameterType,
      out RdStaticArg rawDefaultValue, out bool hasDefaultValue, out RdCustomAttributeData[] customAttributes)
    {
      name = this.Name;
      isIn = this.IsIn;
      isOut = this.IsOut;
      isOptional = this.IsOptional;
      parameterType = this.ParameterType;
      rawDefaultValue = this.RawDefaultValue;
      hasDefaultValue = this.HasDefaultValue;
      customAttributes = this.CustomAttributes;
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
      return Equals((RdProvidedParameterInfo) obj);
    }

    public bool Equals(RdProvidedParameterInfo other)
    {
      if (ReferenceEquals(null, other))
        return false;
      if (ReferenceEquals(this, other))
        return true;
      // Reference fields go through static Equals or an explicit null check, since any of them may
      // be null. Attribute arrays count as equal when both are null, or when both hold equal
      // elements in the same order.
      return Equals(Name, other.Name) && IsIn.Equals(other.IsIn) && IsOut.Equals(other.IsOut) &&
             IsOptional.Equals(other.IsOptional) && ParameterType.Equals(other.ParameterType) &&
             Equals(RawDefaultValue, other.RawDefaultValue) && HasDefaultValue.Equals(other.HasDefaultValue) &&
             (CustomAttributes == null ? other.CustomAttributes == null : other.CustomAttributes != null && CustomAttributes.SequenceEqual(other.CustomAttributes));
    }

    //hash code trait
    public override int GetHashCode()
    {
      unchecked
      {
        var hash = 0;
        // Uses the same multiply-by-31 scheme over the fields in wire order. A null reference
        // field adds 0, so two objects that Equals accepts, nulls included, get the same hash.
        hash = hash * 31 + (Name != null ? Name.GetHashCode() : 0);
        hash = hash * 31 + IsIn.GetHashCode();
        hash = hash * 31 + IsOut.GetHashCode();
        hash = hash * 31 + IsOptional.GetHashCode();
        hash = hash * 31 + ParameterType.GetHashCode();
        hash = hash * 31 + (RawDefaultValue != null ? RawDefaultValue.GetHashCode() : 0);
        hash = hash * 31 + HasDefaultValue.GetHashCode();
        hash = hash * 31 + (CustomAttributes != null ? CustomAttributes.ContentHashCode() : 0);
        return hash;
      }
    }

    //pretty print
    public void Print(PrettyPrinter printer)
    {
      // Lists all eight fields in wire order, one "name = value" line each, inside an indent
      // scope.
      printer.Println("RdProvidedParameterInfo (");
      using (printer.IndentCookie())
      {
        printer.Print("name = ");
        Name.PrintEx(printer);
        printer.Println();
        printer.Print("isIn = ");
        IsIn.PrintEx(printer);
        printer.Println();
        printer.Print("isOut = ");
        IsOut.PrintEx(printer);
        printer.Println();
        printer.Print("isOptional = ");
        IsOptional.PrintEx(printer);
        printer.Println();
        printer.Print("parameterType = ");
        ParameterType.PrintEx(printer);
        printer.Println();
        printer.Print("rawDefaultValue = ");
        RawDefaultValue.PrintEx(printer);
        printer.Println();
        printer.Print("hasDefaultValue = ");
        HasDefaultValue.PrintEx(printer);
        printer.Println();
        printer.Print("customAttributes = ");
        CustomAttributes.PrintEx(printer);
        printer.Println();
      }

      printer.Print(")");
    }

    //toString
    public override string ToString()
    {
      // Routes Print through a single-line printer, so ToString matches Print's field order.
      var printer = new SingleLinePrettyPrinter();
      this.Print(printer);
      return printer.ToString();
    }
  }
}
