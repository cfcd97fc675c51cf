/*
 * Carries a member description that has only a name and an entity id, and moves it across the Rd
 * wire. Read and Write put the nullable name first and the int id second, so the two must keep
 * that order. Equality and hashing use exactly those two values, and ToString renders them through
 * Print.
 */
namespace JetBrains.Rider.FSharp.TypeProvidersProtocol.Server
{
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
  
  
  public sealed class RdProvidedMemberInfo_Unknown : RdProvidedMemberInfo
  {
    
    public RdProvidedMemberInfo_Unknown (string name, int entityId) : base(name, entityId)
    {
    }
    
    /// <summary>
    /// The GetType test makes equality exact-type: an instance never equals an object of another
    /// RdProvidedMemberInfo subclass, even one with the same name and id.
    /// </summary>
    public override bool Equals(object obj) //override
    {
      if (obj == null) return false;
      if (ReferenceEquals(this, obj)) return true;
      if (obj.GetType() != GetType()) return false;
      return Equals((RdProvidedMemberInfo_Unknown) obj);
    }
    
    public bool Equals(RdProvidedMemberInfo_Unknown other)
    {
      if (ReferenceEquals(null, other)) return false;
      if (ReferenceEquals(this, other)) return true;
      return Equals(Name, other.Name) && EntityId == other.EntityId;
    }
    
    /// <summary>
    /// Folds Name and then EntityId with factor 31, unchecked so that overflow wraps. For Name null
    /// and EntityId 7 the steps give 0*31+0=0 and then 0*31+7=7.
    /// </summary>
    public override int GetHashCode() //override
    {
      unchecked
      {
        int __r = 0;
        __r = __r * 31 + (Name != null ? Name.GetHashCode() : 0);
        __r = __r * 31 + EntityId.GetHashCode();
        return __r;
      }
    }
    public void Print(PrettyPrinter printer)
    {
      printer.Println("RdProvidedMemberInfo_Unknown (");
      using (printer.IndentCookie()) {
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
    
    public static CtxReadDelegate<RdProvidedMemberInfo_Unknown> Read = (ctx, reader) => 
      {
        var name = ReadStringNullable.Invoke(ctx, reader);
        var entityId = reader.ReadInt();
        var _result = new RdProvidedMemberInfo_Unknown(name, entityId);
        return _result;
      }
      ;
    
    /// <summary>
    /// Wraps the string reader so that a null Name survives the round trip; WriteStringNullable
    /// below is its counterpart and must stay paired with it.
    /// </summary>
    public static CtxReadDelegate<string> ReadStringNullable = SerializersEx.NullableClass(Serializers.ReadString);
    
    public static CtxWriteDelegate<RdProvidedMemberInfo_Unknown> Write = (ctx, writer, value) => 
      {
        WriteStringNullable.Invoke(ctx, writer, value.Name);
        writer.Write(value.EntityId);
      }
      ;
    
    public static CtxWriteDelegate<string> WriteStringNullable = SerializersEx.NullableClass(Serializers.WriteString);
  }
}
