/*
 * Describes a chain of imports sent over the protocol. Each RdFakeTcImports holds an optional
 * parent of the same type and an array of file-name entries. Equality, hashing and serialization
 * all recurse through the parent chain, so a chain of depth n costs n nested calls in each of
 * them. Read and Write keep one field order, the parent first and then the entries, and the parent
 * at each level is wrapped with a null marker.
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
  /// [Packed, ToString, GenerateFromConstructor(isPublic: false)] class RdFakeTcImports
  /// {
  ///     nullable instance RdFakeTcImports base 
  ///     array instance RdFakeDllInfo dllInfos 
  /// }   
  /// </code>
  /// </summary> 
  public sealed class RdFakeTcImports : IPrintable, IEquatable<RdFakeTcImports>
  {
    /// <summary>
    /// Optional parent; null ends the chain.
    /// </summary>
    public RdFakeTcImports Base {get; private set;}
    /// <summary>
    /// Required but may be empty; it is compared and hashed by its contents, not by array
    /// reference.
    /// </summary>
    public RdFakeDllInfo[] DllInfos {get; private set;}
    public RdFakeTcImports(RdFakeTcImports @base, RdFakeDllInfo[] dllInfos)
    {
      if (dllInfos == null) throw new ArgumentNullException("dllInfos");
      Base = @base;
      DllInfos = dllInfos;
    }
    
    public void Deconstruct(out RdFakeTcImports @base, out RdFakeDllInfo[] dllInfos)
    {
      @base = Base;
      dllInfos = DllInfos;
    }
    
    public override bool Equals(object obj)
    {
      if (obj == null) return false;
      if (ReferenceEquals(this, obj)) return true;
      return obj.GetType() == GetType() && Equals((RdFakeTcImports) obj);
    }
    
    public bool Equals(RdFakeTcImports other)
    {
      if (other == null) return false;
      if (ReferenceEquals(this, other)) return true;
      // Recurses into the parent chain, then compares the arrays element by element with
      // RdFakeDllInfo.Equals. Two instances that hold different arrays with the same file names in
      // the same order are equal.
      return Equals(Base, other.Base) && DllInfos.SequenceEqual(other.DllInfos);
    }
    
    public override int GetHashCode()
    {
      unchecked
      {
        var hash = 0;
        // A null parent contributes 0; otherwise the parent's hash, built the same way, is folded
        // in.
        hash = (hash * 31) + (Base != null ? Base.GetHashCode() : 0);
        // Hashes the elements rather than the array reference, which keeps the hash consistent
        // with the SequenceEqual check in Equals.
        hash = (hash * 31) + DllInfos.ContentHashCode();
        return hash;
      }
    }
    
    public void Print(PrettyPrinter printer)
    {
      printer.Println("RdFakeTcImports (");
      using (printer.IndentCookie())
      {
        printer.Print("base = "); Base.PrintEx(printer); printer.Println();
        printer.Print("dllInfos = "); DllInfos.PrintEx(printer); printer.Println();
      }
      printer.Print(")");
    }
    
    public override string ToString()
    {
      var printer = new SingleLinePrettyPrinter();
      Print(printer);
      return printer.ToString();
    }
    
    public static CtxReadDelegate<RdFakeTcImports> Read = (ctx, reader) =>
    {
      // The parent is read first and recursively, so the farthest ancestor's entries come first in
      // the stream, matching the order Write uses.
      var @base = ReadRdFakeTcImportsNullable(ctx, reader);
      var dllInfos = ReadRdFakeDllInfoArray(ctx, reader);
      return new RdFakeTcImports(@base, dllInfos);
    };
    /// <summary>
    /// Static fields initialise in textual order, so this wrapper must stay below Read, which it
    /// wraps.
    /// </summary>
    public static CtxReadDelegate<RdFakeTcImports> ReadRdFakeTcImportsNullable = RdFakeTcImports.Read.NullableClass();
    /// <summary>
    /// Serializes the array by applying RdFakeDllInfo's delegate to each element.
    /// </summary>
    public static CtxReadDelegate<RdFakeDllInfo[]> ReadRdFakeDllInfoArray = RdFakeDllInfo.Read.Array();
    
    public static CtxWriteDelegate<RdFakeTcImports> Write = (ctx, writer, value) =>
    {
      WriteRdFakeTcImportsNullable(ctx, writer, value.Base);
      WriteRdFakeDllInfoArray(ctx, writer, value.DllInfos);
    };
    public static CtxWriteDelegate<RdFakeTcImports> WriteRdFakeTcImportsNullable = RdFakeTcImports.Write.NullableClass();
    public static CtxWriteDelegate<RdFakeDllInfo[]> WriteRdFakeDllInfoArray = RdFakeDllInfo.Write.Array();
  }

  /// <summary>
  /// <p>Represents class schema:</p> 
  /// <code>
  /// [Packed, ToString, GenerateFromConstructor(isPublic: false)] class RdFakeDllInfo
  /// {
  ///     string fileName 
  /// }   
  /// </code>
  /// </summary> 
  public sealed class RdFakeDllInfo : IPrintable, IEquatable<RdFakeDllInfo>
  {
    public string FileName {get; private set;}
    public RdFakeDllInfo(string fileName)
    {
      // Null file names are rejected here, so every entry in a DllInfos array has a name.
      if (fileName == null) throw new ArgumentNullException("fileName");
      FileName = fileName;
    }
    
    public void Deconstruct(out string fileName)
    {
      fileName = FileName;
    }
    
    public override bool Equals(object obj)
    {
      if (obj == null) return false;
      if (ReferenceEquals(this, obj)) return true;
      return obj.GetType() == GetType() && Equals((RdFakeDllInfo) obj);
    }
    
    public bool Equals(RdFakeDllInfo other)
    {
      if (other == null) return false;
      if (ReferenceEquals(this, other)) return true;
      return FileName == other.FileName;
    }
    
    public override int GetHashCode()
    {
      unchecked
      {
        var hash = 0;
        // With a single field the result is just the file name's hash, 0 * 31 + hash.
        hash = (hash * 31) + FileName.GetHashCode();
        return hash;
      }
    }
    
    public void Print(PrettyPrinter printer)
    {
      printer.Println("RdFakeDllInfo (");
      using (printer.IndentCookie())
      {
        printer.Print("fileName = "); FileName.PrintEx(printer); printer.Println();
      }
      printer.Print(")");
    }
    
    public override string ToString()
    {
      var printer = new SingleLinePrettyPrinter();
      Print(printer);
      return printer.ToString();
    }
    
    public static CtxReadDelegate<RdFakeDllInfo> Read = (ctx, reader) =>
    {
      var fileName = reader.ReadString();
      return new RdFakeDllInfo(fileName);
    };
    
    public static CtxWriteDelegate<RdFakeDllInfo> Write = (ctx, writer, value) =>
    {
      writer.Write(value.FileName);
    };
  }
}
