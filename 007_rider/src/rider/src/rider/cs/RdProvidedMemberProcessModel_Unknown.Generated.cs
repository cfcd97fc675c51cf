/*
 * Concrete subclass of RdProvidedMemberProcessModel that holds only the DeclaringType call. Read
 * takes the object's RdId and then the call from the stream, and attaches the id with WithId.
 * Write emits the same two items in the same order, so reordering one side breaks the other.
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
  
  
  public sealed class RdProvidedMemberProcessModel_Unknown : RdProvidedMemberProcessModel
  {
    /// <summary>
    /// Private so that only Read can hand in a call already read from the stream; other code goes
    /// through the parameterless constructor.
    /// </summary>
    private RdProvidedMemberProcessModel_Unknown (RdCall<int, int> declaringType) : base(declaringType)
    {
    }
    /// <summary>
    /// Builds a fresh call whose request and response are both ints, using the same serializers
    /// that Read passes to RdCall.Read.
    /// </summary>
    public RdProvidedMemberProcessModel_Unknown () : this(new RdCall<int, int>(Serializers.ReadInt, Serializers.WriteInt, Serializers.ReadInt, Serializers.WriteInt))
    {}
    
    
    public override void Print(PrettyPrinter printer)
    {
      printer.Println("RdProvidedMemberProcessModel_Unknown (");
      using (printer.IndentCookie()) {
        printer.Print("declaringType = "); _DeclaringType.PrintEx(printer); printer.Println();
      }
      printer.Print(")");
    }
    
    public override string ToString() //override
    {
      var printer = new SingleLinePrettyPrinter();
      Print(printer);
      return printer.ToString();
    }
    
    public static CtxReadDelegate<RdProvidedMemberProcessModel_Unknown> Read = (ctx, reader) => 
      {
        var id = RdId.Read(reader);
        var declaringType = RdCall<int, int>.Read(ctx, reader, Serializers.ReadInt, Serializers.WriteInt, Serializers.ReadInt, Serializers.WriteInt);
        var _result = new RdProvidedMemberProcessModel_Unknown(declaringType).WithId(id);
        return _result;
      }
      ;
    
    public static CtxWriteDelegate<RdProvidedMemberProcessModel_Unknown> Write = (ctx, writer, value) => 
      {
        value.RdId.Write(writer);
        RdCall<int, int>.Write(ctx, writer, value._DeclaringType);
      }
    ;
  }
}
