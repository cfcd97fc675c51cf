/*
 * Packs an entity id and an array rank into one Rd message, with value equality, printing, and
 * Read and Write delegates that send the two ints, id first.
 */
using System;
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
  /// [Packed, ToString, GenerateFromConstructor(isPublic: false)] class MakeArrayTypeArgs
  /// {
  ///     int id 
  ///     int rank 
  /// }   
  /// </code>
  /// </summary> 
  public sealed class MakeArrayTypeArgs : IPrintable, IEquatable<MakeArrayTypeArgs>
  {
    public int Id {get; private set;}
    public int Rank {get; private set;}
    /// <summary>
    /// Neither int is checked, so any value, including zero or a negative number, is stored as
    /// given.
    /// </summary>
    public MakeArrayTypeArgs(int id, int rank)
    {
      Id = id;
      Rank = rank;
    }
    
    public void Deconstruct(out int id, out int rank)
    {
      id = Id;
      rank = Rank;
    }
    
    
    public override bool Equals(object obj)
    {
      if (obj == null) return false;
      if (ReferenceEquals(this, obj)) return true;
      return obj.GetType() == GetType() && Equals((MakeArrayTypeArgs)obj);
    }
  
    public bool Equals(MakeArrayTypeArgs other)
    {
      if (other == null) return false;
      if (ReferenceEquals(this, other)) return true;
      return Id == other.Id && Rank == other.Rank;
    }
    
    public override int GetHashCode()
    {
      // int.GetHashCode returns the value itself, so id 2 and rank 3 give 0*31+2 = 2, then 2*31+3
      // = 65. The unchecked block lets large ids wrap instead of throwing.
      unchecked
      {
        var hash = 0;
        hash = (hash * 31) + Id.GetHashCode();
        hash = (hash * 31) + Rank.GetHashCode();
        return hash;
      }
    }
    
    public void Print(PrettyPrinter printer)
    {
      printer.Println("MakeArrayTypeArgs (");
      using (printer.IndentCookie()) 
      {
        printer.Print("id = "); Id.PrintEx(printer); printer.Println();
        printer.Print("rank = "); Rank.PrintEx(printer); printer.Println();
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
    /// Reads id then rank, the order Write uses. Swapping either side would silently exchange the
    /// two values.
    /// </summary>
    public static CtxReadDelegate<MakeArrayTypeArgs> Read = (ctx, reader) =>
    {
      var id = reader.ReadInt();
      var rank = reader.ReadInt();
      return new MakeArrayTypeArgs(id, rank);
    };
    
    public static CtxWriteDelegate<MakeArrayTypeArgs> Write = (ctx, writer, value) =>
    {
      writer.Write(value.Id);
      writer.Write(value.Rank);
    };
  }
}
