/*
 * Describes an assembly name as an Rd message: a required name, an optional public key, an
 * optional version string and an int of flags. The constructor checks only the name, so the other
 * members treat the key and version as possibly null. Equals and GetHashCode compare them in a
 * null-tolerant way, and the serializers use the nullable forms of the Read and Write delegates.
 * Fields cross the wire in declaration order.
 */
using System;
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
  /// [Packed, ToString, GenerateFromConstructor(isPublic: false)] class RdAssemblyName
  /// {
  ///     string name 
  ///     nullable instance RdPublicKey publicKey 
  ///     nullable string version 
  ///     int flags 
  /// }   
  /// </code>
  /// </summary> 
  public sealed class RdAssemblyName : IPrintable, IEquatable<RdAssemblyName>
  {
    public string Name {get; private set;}
    public RdPublicKey PublicKey {get; private set;}
    public string Version {get; private set;}
    public int Flags {get; private set;}
    /// <summary>
    /// publicKey and version may be null, and flags has no range check.
    /// </summary>
    public RdAssemblyName(string name, RdPublicKey publicKey, string version, int flags)
    {
      if (name == null) throw new ArgumentNullException("name");
      Name = name;
      PublicKey = publicKey;
      Version = version;
      Flags = flags;
    }
    
    public void Deconstruct(out string name, out RdPublicKey publicKey, out string version, out int flags)
    {
      name = Name;
      publicKey = PublicKey;
      version = Version;
      flags = Flags;
    }
    
    
    public override bool Equals(object obj)
    {
      if (obj == null) return false;
      if (ReferenceEquals(this, obj)) return true;
      return obj.GetType() == GetType() && Equals((RdAssemblyName)obj);
    }
  
    public bool Equals(RdAssemblyName other)
    {
      if (other == null) return false;
      if (ReferenceEquals(this, other)) return true;
      // The static object.Equals returns true when both sides are null and false when only one is,
      // so two names that both lack a public key still match.
      return Name == other.Name && Equals(PublicKey, other.PublicKey) && Equals(Version, other.Version) && Flags == other.Flags;
    }
    
    public override int GetHashCode()
    {
      unchecked
      {
        var hash = 0;
        hash = (hash * 31) + Name.GetHashCode();
        // A null key or version contributes 0. This keeps hashing from throwing and stays
        // consistent with Equals, which treats two nulls as equal.
        hash = (hash * 31) + (PublicKey != null ? PublicKey.GetHashCode() : 0);
        hash = (hash * 31) + (Version != null ? Version.GetHashCode() : 0);
        hash = (hash * 31) + Flags.GetHashCode();
        return hash;
      }
    }
    
    public void Print(PrettyPrinter printer)
    {
      printer.Println("RdAssemblyName (");
      using (printer.IndentCookie()) 
      {
        printer.Print("name = "); Name.PrintEx(printer); printer.Println();
        printer.Print("publicKey = "); PublicKey.PrintEx(printer); printer.Println();
        printer.Print("version = "); Version.PrintEx(printer); printer.Println();
        printer.Print("flags = "); Flags.PrintEx(printer); printer.Println();
      }
      printer.Print(")");
    }
    
    public override string ToString()
    {
      var printer = new SingleLinePrettyPrinter();
      Print(printer);
      return printer.ToString();
    }
    
    public static CtxReadDelegate<RdAssemblyName> Read = (ctx, reader) =>
    {
      var name = reader.ReadString();
      // The two nullable fields use the NullableClass-wrapped readers, which must pair with the
      // wrapped writers below.
      var publicKey = ReadRdPublicKeyNullable(ctx, reader);
      var version = ReadStringNullable(ctx, reader);
      var flags = reader.ReadInt();
      return new RdAssemblyName(name, publicKey, version, flags);
    };

    /// <summary>
    /// Wrapped once at type initialization and shared by every Read call.
    /// </summary>
    public static CtxReadDelegate<RdPublicKey> ReadRdPublicKeyNullable = RdPublicKey.Read.NullableClass();

    public static CtxReadDelegate<string> ReadStringNullable = Serializers.ReadString.NullableClass();
    
    public static CtxWriteDelegate<RdAssemblyName> Write = (ctx, writer, value) =>
    {
      writer.Write(value.Name);
      WriteRdPublicKeyNullable(ctx, writer, value.PublicKey);
      WriteStringNullable(ctx, writer, value.Version);
      writer.Write(value.Flags);
    };

    public static CtxWriteDelegate<RdPublicKey> WriteRdPublicKeyNullable = RdPublicKey.Write.NullableClass();

    public static CtxWriteDelegate<string> WriteStringNullable = Serializers.WriteString.NullableClass();
  }
}
