/*
 * Carries the answer to a type provider instantiation request: the provider objects plus an int
 * array of cached ids, both required to be non-null. Read and Write move them over the Rd wire in
 * that order, using array serializers built once as static fields. Equals and GetHashCode compare
 * both arrays by their elements.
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
  /// [Packed, ToString, GenerateFromConstructor(isPublic: false)] class InstantiationResult
  /// {
  ///     array instance RdTypeProvider typeProviders 
  ///     array int cachedIds 
  /// }   
  /// </code>
  /// </summary> 
  public sealed class InstantiationResult : IPrintable, IEquatable<InstantiationResult>
  {
    public RdTypeProvider[] TypeProviders {get; private set;}
    public int[] CachedIds {get; private set;}
    /// <summary>
    /// Both arrays are stored as passed. An empty array is accepted; only null is rejected.
    /// </summary>
    public InstantiationResult(RdTypeProvider[] typeProviders, int[] cachedIds)
    {
      if (typeProviders == null) throw new ArgumentNullException("typeProviders");
      if (cachedIds == null) throw new ArgumentNullException("cachedIds");
      TypeProviders = typeProviders;
      CachedIds = cachedIds;
    }
    
    public void Deconstruct(out RdTypeProvider[] typeProviders, out int[] cachedIds)
    {
      typeProviders = TypeProviders;
      cachedIds = CachedIds;
    }
    
    
    public override bool Equals(object obj)
    {
      if (obj == null) return false;
      if (ReferenceEquals(this, obj)) return true;
      return obj.GetType() == GetType() && Equals((InstantiationResult)obj);
    }
  
    public bool Equals(InstantiationResult other)
    {
      if (other == null) return false;
      if (ReferenceEquals(this, other)) return true;
      // SequenceEqual compares position by position, so the same providers in another order, or
      // arrays of different length, are not equal. Each RdTypeProvider is compared through its own
      // Equals.
      return TypeProviders.SequenceEqual(other.TypeProviders) && CachedIds.SequenceEqual(other.CachedIds);
    }
    
    public override int GetHashCode()
    {
      unchecked
      {
        var hash = 0;
        // For example, if the two content hashes were 5 and 7, the result is (0*31+5)*31+7 = 162.
        hash = (hash * 31) + TypeProviders.ContentHashCode();
        hash = (hash * 31) + CachedIds.ContentHashCode();
        return hash;
      }
    }
    
    public void Print(PrettyPrinter printer)
    {
      printer.Println("InstantiationResult (");
      using (printer.IndentCookie()) 
      {
        printer.Print("typeProviders = "); TypeProviders.PrintEx(printer); printer.Println();
        printer.Print("cachedIds = "); CachedIds.PrintEx(printer); printer.Println();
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
    /// Providers are read before ids, the same order Write uses, so the two delegates must change
    /// together.
    /// </summary>
    public static CtxReadDelegate<InstantiationResult> Read = (ctx, reader) =>
    {
      var typeProviders = ReadRdTypeProviderArray(ctx, reader);
      var cachedIds = Serializers.ReadIntArray(ctx, reader);
      return new InstantiationResult(typeProviders, cachedIds);
    };

    public static CtxReadDelegate<RdTypeProvider[]> ReadRdTypeProviderArray = RdTypeProvider.Read.Array();
    
    public static CtxWriteDelegate<InstantiationResult> Write = (ctx, writer, value) =>
    {
      WriteRdTypeProviderArray(ctx, writer, value.TypeProviders);
      Serializers.WriteIntArray(ctx, writer, value.CachedIds);
    };

    public static CtxWriteDelegate<RdTypeProvider[]> WriteRdTypeProviderArray = RdTypeProvider.Write.Array();
  }
}
