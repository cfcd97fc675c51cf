/*
 * Describes a method with a return type id and a metadata token on top of the RdProvidedMethodBase
 * values. It is sealed and serialized by its own Read and Write. These lay out the five inherited
 * values first, in the same order as RdProvidedMethodBase_Unknown, and then ReturnType and
 * MetadataToken. Equality, hashing and printing cover all seven values, starting with the two new
 * ones.
 */
namespace JetBrains.Rider.FSharp.TypeProvidersProtocol.Server
{
  using System;
  using System.Linq;
  using JetBrains.Annotations;
  using JetBrains.Collections;
  using JetBrains.Collections.Viewable;
  using JetBrains.Diagnostics;
  using JetBrains.Lifetimes;
  using JetBrains.Rd;
  using JetBrains.Rd.Base;
  using JetBrains.Rd.Impl;
  using JetBrains.Rd.Util;
  using JetBrains.Rd.Tasks;
  using JetBrains.Serialization;
  
  
  /// <summary>
  /// <p>Describes a regular method - with a return type and metadata token</p>
  /// </summary>
  public sealed class RdProvidedMethodInfo : RdProvidedMethodBase
  {
    [NotNull]
    public int ReturnType {get; private set;}
    [NotNull]
    public int MetadataToken {get; private set;}
    
    /// <summary>
    /// Takes the two new values first, while the stream carries them last; Read reorders them when
    /// it calls this constructor.
    /// </summary>
    public RdProvidedMethodInfo (int returnType, int metadataToken, int declaringType, RdProvidedMethodFlags flags, [CanBeNull] int[] genericArguments, [CanBeNull] string name, int entityId) : base(declaringType, flags, genericArguments, name, entityId)
    {
      ReturnType = returnType;
      MetadataToken = metadataToken;
    }
    
    public override bool Equals(object obj) //override
    {
      if (obj == null) return false;
      if (ReferenceEquals(this, obj)) return true;
      // Exact-type equality: an RdProvidedMethodBase_Unknown with the same base values is never
      // equal to this.
      if (obj.GetType() != GetType()) return false;
      return Equals((RdProvidedMethodInfo) obj);
    }
    
    public bool Equals(RdProvidedMethodInfo other)
    {
      if (ReferenceEquals(null, other)) return false;
      if (ReferenceEquals(this, other)) return true;
      // The conditions are checked left to right and stop at the first mismatch. The array test
      // treats null and empty as different and otherwise compares element by element.
      return ReturnType == other.ReturnType && MetadataToken == other.MetadataToken && DeclaringType == other.DeclaringType && Flags == other.Flags && (GenericArguments == null ? other.GenericArguments == null : other.GenericArguments != null && GenericArguments.SequenceEqual(other.GenericArguments)) && Equals(Name, other.Name) && EntityId == other.EntityId;
    }
    
    public override int GetHashCode() //override
    {
      unchecked
      {
        // Hashes in constructor order, with seven steps of r*31+term. For ReturnType 1,
        // MetadataToken 2 and everything else 0 or null, r goes 1, 33, 1023, 31713, 983103,
        // 30476193 and 944761983.
        int __r = 0;
        __r = __r * 31 + ReturnType.GetHashCode();
        __r = __r * 31 + MetadataToken.GetHashCode();
        __r = __r * 31 + DeclaringType.GetHashCode();
        __r = __r * 31 + (int)Flags;
        __r = __r * 31 + (GenericArguments != null ? GenericArguments.ContentHashCode() : 0);
        __r = __r * 31 + (Name != null ? Name.GetHashCode() : 0);
        __r = __r * 31 + EntityId.GetHashCode();
        return __r;
      }
    }
    public void Print(PrettyPrinter printer)
    {
      printer.Println("RdProvidedMethodInfo (");
      using (printer.IndentCookie()) {
        printer.Print("returnType = "); ReturnType.PrintEx(printer); printer.Println();
        printer.Print("metadataToken = "); MetadataToken.PrintEx(printer); printer.Println();
        printer.Print("declaringType = "); DeclaringType.PrintEx(printer); printer.Println();
        printer.Print("flags = "); Flags.PrintEx(printer); printer.Println();
        printer.Print("genericArguments = "); GenericArguments.PrintEx(printer); printer.Println();
        printer.Print("name = "); Name.PrintEx(printer); printer.Println();
        printer.Print("entityId = "); EntityId.PrintEx(printer); printer.Println();
      }
      printer.Print(")");
    }
    
    public override string ToString() //override
    {
      var printer = new SingleLinePrettyPrinter();
      this.Print(printer);
      return printer.ToString();
    }
    
    public static CtxReadDelegate<RdProvidedMethodInfo> Read = (ctx, reader) => 
      {
        // Reads the inherited values in base order before the two new ints, matching Write below.
        // Swapping two of the int reads would silently assign values to the wrong fields.
        var declaringType = reader.ReadInt();
        var flags = (RdProvidedMethodFlags)reader.ReadInt();
        var genericArguments = ReadIntArrayNullable.Invoke(ctx, reader);
        var name = ReadStringNullable.Invoke(ctx, reader);
        var entityId = reader.ReadInt();
        var returnType = reader.ReadInt();
        var metadataToken = reader.ReadInt();
        // Arguments are passed in constructor order, with returnType and metadataToken moved to
        // the front.
        var _result = new RdProvidedMethodInfo(returnType, metadataToken, declaringType, flags, genericArguments, name, entityId);
        return _result;
      }
      ;
    
    public static CtxReadDelegate<int[]> ReadIntArrayNullable = SerializersEx.NullableClass(Serializers.ReadIntArray);
    
    public static CtxReadDelegate<string> ReadStringNullable = SerializersEx.NullableClass(Serializers.ReadString);
    
    public static CtxWriteDelegate<RdProvidedMethodInfo> Write = (ctx, writer, value) => 
      {
        writer.Write(value.DeclaringType);
        writer.Write((int)value.Flags);
        WriteIntArrayNullable.Invoke(ctx, writer, value.GenericArguments);
        WriteStringNullable.Invoke(ctx, writer, value.Name);
        writer.Write(value.EntityId);
        // These two go last so that the leading part of the stream keeps the same layout as the
        // base values.
        writer.Write(value.ReturnType);
        writer.Write(value.MetadataToken);
      }
      ;
    
    public static CtxWriteDelegate<int[]> WriteIntArrayNullable = SerializersEx.NullableClass(Serializers.WriteIntArray);
    
    public static CtxWriteDelegate<string> WriteStringNullable = SerializersEx.NullableClass(Serializers.WriteString);
  }
}
