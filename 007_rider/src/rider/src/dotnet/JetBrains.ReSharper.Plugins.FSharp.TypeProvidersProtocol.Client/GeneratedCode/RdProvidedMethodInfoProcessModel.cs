/*
 * Groups five remote calls about provided methods into one bindable model that travels across the
 * protocol as a unit. Each call is an RdCall: three take an integer id, one takes an id array, and
 * one takes an ApplyStaticArgumentsForMethodArgs record. Read pulls an RdId and then the five
 * calls in a fixed order, builds the model through the private constructor and attaches the id.
 * Write emits the id and the same five calls in the same order, so the two delegates must always
 * change together. Both constructors register every call as a named bindable child, and the public
 * properties hand the calls out typed as IRdEndpoint.
 */
#pragma warning disable 1591
using System;
using System.Collections.Generic;
using JetBrains.Rd;
using JetBrains.Rd.Base;
using JetBrains.Rd.Impl;
using JetBrains.Rd.Util;
using JetBrains.Rd.Tasks;
using JetBrains.Serialization;
using JetBrains.Rider.FSharp.TypeProvidersProtocol.Server;


namespace JetBrains.Rider.FSharp.TypeProvidersProtocol.Client
{
  public sealed class RdProvidedMethodInfoProcessModel : RdBindableBase {
    /// <summary>
    /// The order of reads here is the wire layout: the id, then getProvidedMethodInfo,
    /// getProvidedMethodInfos, getStaticParametersForMethod, applyStaticArgumentsForMethod and
    /// getParameters. Changing this order without making the same change in Write misaligns every
    /// field that follows.
    /// </summary>
    public static CtxReadDelegate<RdProvidedMethodInfoProcessModel> Read = (ctx, reader) =>
    {
      var id = RdId.Read(reader);
      // Each call is restored with its request and response serializers. These must match what the
      // public constructor passes; otherwise a model read from the stream and a freshly built one
      // would encode payloads differently.
      var getProvidedMethodInfo = RdCall<Int32, RdProvidedMethodInfo>.Read(ctx, reader, Serializers.ReadInt, Serializers.WriteInt, RdProvidedMethodInfo.Read, RdProvidedMethodInfo.Write);
      // The array serializers named here are static fields declared below. The lambda only looks
      // them up when it runs, and by then every static initializer has finished.
      var getProvidedMethodInfos = RdCall<Int32[], RdProvidedMethodInfo[]>.Read(ctx, reader, Serializers.ReadIntArray, Serializers.WriteIntArray, ReadRdProvidedMethodInfoArray, WriteRdProvidedMethodInfoArray);
      var getStaticParametersForMethod = RdCall<Int32, RdProvidedParameterInfo[]>.Read(ctx, reader, Serializers.ReadInt, Serializers.WriteInt, ReadRdProvidedParameterInfoArray, WriteRdProvidedParameterInfoArray);
      var applyStaticArgumentsForMethod = RdCall<ApplyStaticArgumentsForMethodArgs, RdProvidedMethodInfo>.Read(ctx, reader, ApplyStaticArgumentsForMethodArgs.Read, ApplyStaticArgumentsForMethodArgs.Write, RdProvidedMethodInfo.Read, RdProvidedMethodInfo.Write);
      var getParameters = RdCall<Int32, RdProvidedParameterInfo[]>.Read(ctx, reader, Serializers.ReadInt, Serializers.WriteInt, ReadRdProvidedParameterInfoArray, WriteRdProvidedParameterInfoArray);
      var _result = new RdProvidedMethodInfoProcessModel(getProvidedMethodInfo, getProvidedMethodInfos, getStaticParametersForMethod, applyStaticArgumentsForMethod, getParameters);
      // WithId stamps the identity read from the stream onto the new instance, so the receiving
      // side holds the model under the sender's id.
      return _result.WithId(id);
    };
    
    /// <summary>
    /// These array readers and writers are built once from the element serializers and shared by
    /// Read, Write and the public constructor.
    /// </summary>
    public static CtxReadDelegate<RdProvidedMethodInfo[]> ReadRdProvidedMethodInfoArray = SerializersEx.Array(RdProvidedMethodInfo.Read);
    public static CtxReadDelegate<RdProvidedParameterInfo[]> ReadRdProvidedParameterInfoArray = SerializersEx.Array(RdProvidedParameterInfo.Read);
    public static CtxWriteDelegate<RdProvidedMethodInfoProcessModel> Write = (ctx, writer, value) =>
    {
      value.RdId.Write(writer);
      // Write uses the private fields rather than the endpoint properties, in exactly the order
      // Read expects.
      RdCall<Int32, RdProvidedMethodInfo>.Write(ctx, writer, value._GetProvidedMethodInfo);
      RdCall<Int32[], RdProvidedMethodInfo[]>.Write(ctx, writer, value._GetProvidedMethodInfos);
      RdCall<Int32, RdProvidedParameterInfo[]>.Write(ctx, writer, value._GetStaticParametersForMethod);
      RdCall<ApplyStaticArgumentsForMethodArgs, RdProvidedMethodInfo>.Write(ctx, writer, value._ApplyStaticArgumentsForMethod);
      RdCall<Int32, RdProvidedParameterInfo[]>.Write(ctx, writer, value._GetParameters);
    };
    
    public static CtxWriteDelegate<RdProvidedMethodInfo[]> WriteRdProvidedMethodInfoArray = SerializersEx.Array(RdProvidedMethodInfo.Write);
    public static CtxWriteDelegate<RdProvidedParameterInfo[]> WriteRdProvidedParameterInfoArray = SerializersEx.Array(RdProvidedParameterInfo.Write);
    
    /// <summary>
    /// There is one field per remote call. The constructor makes each one non-null, and none of
    /// them is reassigned afterwards.
    /// </summary>
    private readonly RdCall<Int32, RdProvidedMethodInfo> _GetProvidedMethodInfo;
    private readonly RdCall<Int32[], RdProvidedMethodInfo[]> _GetProvidedMethodInfos;
    private readonly RdCall<Int32, RdProvidedParameterInfo[]> _GetStaticParametersForMethod;
    private readonly RdCall<ApplyStaticArgumentsForMethodArgs, RdProvidedMethodInfo> _ApplyStaticArgumentsForMethod;
    private readonly RdCall<Int32, RdProvidedParameterInfo[]> _GetParameters;
    
    
    /// <summary>
    /// Within this class, only Read (with calls restored from the stream) and the public
    /// constructor (with new calls) reach this constructor.
    /// </summary>
    private RdProvidedMethodInfoProcessModel(RdCall<Int32, RdProvidedMethodInfo> getProvidedMethodInfo, RdCall<Int32[], RdProvidedMethodInfo[]> getProvidedMethodInfos, RdCall<Int32, RdProvidedParameterInfo[]> getStaticParametersForMethod, RdCall<ApplyStaticArgumentsForMethodArgs, RdProvidedMethodInfo> applyStaticArgumentsForMethod, RdCall<Int32, RdProvidedParameterInfo[]> getParameters
    ) {
      // Every argument is checked before any field is set or registered, so a failed construction
      // leaves no partial child list.
      if (getProvidedMethodInfo == null) throw new ArgumentNullException("getProvidedMethodInfo");
      if (getProvidedMethodInfos == null) throw new ArgumentNullException("getProvidedMethodInfos");
      if (getStaticParametersForMethod == null) throw new ArgumentNullException("getStaticParametersForMethod");
      if (applyStaticArgumentsForMethod == null) throw new ArgumentNullException("applyStaticArgumentsForMethod");
      if (getParameters == null) throw new ArgumentNullException("getParameters");
      _GetProvidedMethodInfo = getProvidedMethodInfo;
      _GetProvidedMethodInfos = getProvidedMethodInfos;
      _GetStaticParametersForMethod = getStaticParametersForMethod;
      _ApplyStaticArgumentsForMethod = applyStaticArgumentsForMethod;
      _GetParameters = getParameters;
      // Each call is added to the base class's BindableChildren under its lower-camel name, in the
      // same order as the wire fields.
      BindableChildren.Add(new KeyValuePair<string, object>("getProvidedMethodInfo", _GetProvidedMethodInfo));
      BindableChildren.Add(new KeyValuePair<string, object>("getProvidedMethodInfos", _GetProvidedMethodInfos));
      BindableChildren.Add(new KeyValuePair<string, object>("getStaticParametersForMethod", _GetStaticParametersForMethod));
      BindableChildren.Add(new KeyValuePair<string, object>("applyStaticArgumentsForMethod", _ApplyStaticArgumentsForMethod));
      BindableChildren.Add(new KeyValuePair<string, object>("getParameters", _GetParameters));
    }
    //ctor
    public RdProvidedMethodInfoProcessModel() : this(
      new RdCall<Int32, RdProvidedMethodInfo>(Serializers.ReadInt, Serializers.WriteInt, RdProvidedMethodInfo.Read, RdProvidedMethodInfo.Write),
      new RdCall<Int32[], RdProvidedMethodInfo[]>(Serializers.ReadIntArray, Serializers.WriteIntArray, ReadRdProvidedMethodInfoArray, WriteRdProvidedMethodInfoArray),
      new RdCall<Int32, RdProvidedParameterInfo[]>(Serializers.ReadInt, Serializers.WriteInt, ReadRdProvidedParameterInfoArray, WriteRdProvidedParameterInfoArray),
      new RdCall<ApplyStaticArgumentsForMethodArgs, RdProvidedMethodInfo>(ApplyStaticArgumentsForMethodArgs.Read, ApplyStaticArgumentsForMethodArgs.Write, RdProvidedMethodInfo.Read, RdProvidedMethodInfo.Write),
      new RdCall<Int32, RdProvidedParameterInfo[]>(Serializers.ReadInt, Serializers.WriteInt, ReadRdProvidedParameterInfoArray, WriteRdProvidedParameterInfoArray)
    ) {}
    
    /// <summary>
    /// The properties return the stored RdCall instances, typed as IRdEndpoint, which limits the
    /// members callers can reach.
    /// </summary>
    public IRdEndpoint<Int32, RdProvidedMethodInfo> GetProvidedMethodInfo {get {return _GetProvidedMethodInfo;}}
    public IRdEndpoint<Int32[], RdProvidedMethodInfo[]> GetProvidedMethodInfos {get {return _GetProvidedMethodInfos;}}
    public IRdEndpoint<Int32, RdProvidedParameterInfo[]> GetStaticParametersForMethod {get {return _GetStaticParametersForMethod;}}
    public IRdEndpoint<ApplyStaticArgumentsForMethodArgs, RdProvidedMethodInfo> ApplyStaticArgumentsForMethod {get {return _ApplyStaticArgumentsForMethod;}}
    public IRdEndpoint<Int32, RdProvidedParameterInfo[]> GetParameters {get {return _GetParameters;}}
    /// <summary>
    /// Print writes one labelled line per call inside an indented block, and each call prints
    /// itself through PrintEx.
    /// </summary>
    public override void Print(PrettyPrinter printer) {
      printer.Println("RdProvidedMethodInfoProcessModel (");
      using(printer.IndentCookie()) {
        printer.Print("getProvidedMethodInfo = "); _GetProvidedMethodInfo.PrintEx(printer); printer.Println();
        printer.Print("getProvidedMethodInfos = "); _GetProvidedMethodInfos.PrintEx(printer); printer.Println();
        printer.Print("getStaticParametersForMethod = "); _GetStaticParametersForMethod.PrintEx(printer); printer.Println();
        printer.Print("applyStaticArgumentsForMethod = "); _ApplyStaticArgumentsForMethod.PrintEx(printer); printer.Println();
        printer.Print("getParameters = "); _GetParameters.PrintEx(printer); printer.Println();
      }
      printer.Print(")");
    }
    public override string ToString()
    {
      // ToString reuses Print with a SingleLinePrettyPrinter, so both outputs list the same calls
      // with the same labels.
      var printer = new SingleLinePrettyPrinter();
      Print(printer);
      return printer.ToString();
    }
  }
}
#pragma warning restore 1591
