/*
 * Concrete subclass of RdProvidedMethodBaseProcessModel that holds the getParameters,
 * getGenericArguments and DeclaringType calls. Read consumes the RdId, then the three calls in
 * that order, and attaches the id. Write emits them in the identical order, and the two sides
 * depend on that. The parameter array call uses ReadRdProvidedParameterInfoArray and
 * WriteRdProvidedParameterInfoArray, which are built from the element serializers of
 * RdProvidedParameterInfo, so a change to that type's format changes this one too.
 */
namespace JetBrains.Rider.FSharp.TypeProvidersProtocol.Server
{
  using System;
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
  
  
  public sealed class RdProvidedMethodBaseProcessModel_Unknown : RdProvidedMethodBaseProcessModel
  {
    private RdProvidedMethodBaseProcessModel_Unknown (RdCall<int, RdProvidedParameterInfo[]> getParameters, RdCall<int, int[]> getGenericArguments, RdCall<int, int> declaringType) : base(getParameters, getGenericArguments, declaringType)
    {
    }
    /// <summary>
    /// Creates fresh calls for all three members with the same serializer pairs that Read supplies,
    /// so an instance made locally and one read from the stream are configured alike.
    /// </summary>
    public RdProvidedMethodBaseProcessModel_Unknown () : this(new RdCall<int, RdProvidedParameterInfo[]>(Serializers.ReadInt, Serializers.WriteInt, ReadRdProvidedParameterInfoArray, WriteRdProvidedParameterInfoArray), new RdCall<int, int[]>(Serializers.ReadInt, Serializers.WriteInt, Serializers.ReadIntArray, Serializers.WriteIntArray), new RdCall<int, int>(Serializers.ReadInt, Serializers.WriteInt, Serializers.ReadInt, Serializers.WriteInt))
    {}
    
    
    /// <summary>
    /// Lists the calls in wire order, ending with declaringType, rather than in the order of the
    /// base classes.
    /// </summary>
    public override void Print(PrettyPrinter printer)
    {
      printer.Println("RdProvidedMethodBaseProcessModel_Unknown (");
      using (printer.IndentCookie()) {
        printer.Print("getParameters = "); _GetParameters.PrintEx(printer); printer.Println();
        printer.Print("getGenericArguments = "); _GetGenericArguments.PrintEx(printer); printer.Println();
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
    
    public static CtxReadDelegate<RdProvidedMethodBaseProcessModel_Unknown> Read = (ctx, reader) => 
      {
        var id = RdId.Read(reader);
        var getParameters = RdCall<int, RdProvidedParameterInfo[]>.Read(ctx, reader, Serializers.ReadInt, Serializers.WriteInt, ReadRdProvidedParameterInfoArray, WriteRdProvidedParameterInfoArray);
        var getGenericArguments = RdCall<int, int[]>.Read(ctx, reader, Serializers.ReadInt, Serializers.WriteInt, Serializers.ReadIntArray, Serializers.WriteIntArray);
        var declaringType = RdCall<int, int>.Read(ctx, reader, Serializers.ReadInt, Serializers.WriteInt, Serializers.ReadInt, Serializers.WriteInt);
        var _result = new RdProvidedMethodBaseProcessModel_Unknown(getParameters, getGenericArguments, declaringType).WithId(id);
        return _result;
      }
      ;
    
    /// <summary>
    /// The constructor and Read use this field only at run time, so its place after Read among the
    /// static fields does not matter.
    /// </summary>
    public static CtxReadDelegate<RdProvidedParameterInfo[]> ReadRdProvidedParameterInfoArray = SerializersEx.Array(RdProvidedParameterInfo.Read);
    
    public static CtxWriteDelegate<RdProvidedMethodBaseProcessModel_Unknown> Write = (ctx, writer, value) => 
      {
        value.RdId.Write(writer);
        RdCall<int, RdProvidedParameterInfo[]>.Write(ctx, writer, value._GetParameters);
        RdCall<int, int[]>.Write(ctx, writer, value._GetGenericArguments);
        // declaringType comes last on the wire even though it belongs to the base-most class.
        RdCall<int, int>.Write(ctx, writer, value._DeclaringType);
      }
      ;
    
    public static CtxWriteDelegate<RdProvidedParameterInfo[]> WriteRdProvidedParameterInfoArray = SerializersEx.Array(RdProvidedParameterInfo.Write);
  }
}
