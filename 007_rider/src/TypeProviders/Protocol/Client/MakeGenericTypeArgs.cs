/*
 * Pairs an entity id with an array of argument ids as an Rd message. Only the array needs a null
 * check, and Equals compares it element by element. Read and Write send the id before the array,
 * using the library's int-array serializers.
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
  /// [Packed, ToString, GenerateFromConstructor(isPublic: false)] class MakeGenericTypeArgs
  /// {
  ///     int entityId 
  ///     array int argIds 
  /// }   
  /// </code>
  /// </summary> 
  public sealed class MakeGenericTypeArgs : IPrintable, IEquatable<MakeGenericTypeArgs>
  {
    public int EntityId {get; private set;}
    public int[] ArgIds {get; private set;}
    public MakeGenericTypeArgs(int entityId, int[] argIds)
    {
      // An empty array passes and only null is refused; the later members rely on the array being
      // present.
      if (argIds == null) throw new ArgumentNullException("argIds");
      EntityId = entityId;
      ArgIds = argIds;
    }
    
    public void Deconstruct(out int entityId, out int[] argIds)
    {
      entityId = EntityId;
      argIds = ArgIds;
    }
    
    
    public override bool Equals(object obj)
    {
      if (obj == null) return false;
      if (ReferenceEquals(this, obj)) return true;
      return obj.GetType() == GetType() && Equals((MakeGenericTypeArgs)obj);
    }
  
    public bool Equals(MakeGenericTypeArgs other)
    {
      if (other == null) return false;
      if (ReferenceEquals(this, other)) return true;
      // The same ids in a different order make the objects unequal, since SequenceEqual compares
      // by position.
      return EntityId == other.EntityId && ArgIds.SequenceEqual(other.ArgIds);
    }
    
    public override int GetHashCode()
    {
      unchecked
      {
        var hash = 0;
        hash = (hash * 31) + EntityId.GetHashCode();
        hash = (hash * 31) + ArgIds.ContentHashCode();
        return hash;
      }
    }
    
    public void Print(PrettyPrinter printer)
    {
      printer.Println("MakeGenericTypeArgs (");
      using (printer.IndentCookie()) 
      {
        printer.Print("entityId = "); EntityId.PrintEx(printer); printer.Println();
        printer.Print("argIds = "); ArgIds.PrintEx(printer); printer.Println();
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
    /// Field order here mirrors Write. Changing one without the other breaks decoding of every
    /// message of this type.
    /// </summary>
    public static CtxReadDelegate<MakeGenericTypeArgs> Read = (ctx, reader) =>
    {
      var entityId = reader.ReadInt();
      var argIds = Serializers.ReadIntArray(ctx, reader);
      return new MakeGenericTypeArgs(entityId, argIds);
    };
    
    public static CtxWriteDelegate<MakeGenericTypeArgs> Write = (ctx, writer, value) =>
    {
      writer.Write(value.EntityId);
      Serializers.WriteIntArray(ctx, writer, value.ArgIds);
    };
  }
}
