/*
 * Describes one Rd protocol model that groups five remote calls about provided methods and their
 * parameters: fetch one method by an int key, fetch many by an int array, fetch a method's static
 * parameters or its ordinary parameters by an int, and apply static arguments to get back a
 * method. The static Read and Write delegates put the model on the wire as its RdId followed by
 * the five calls in one fixed order. Both constructors register each call as a bindable child, so
 * binding the model binds the calls too. Print and ToString render the calls for diagnostics.
 */
using System;
using System.Collections.Generic;
using JetBrains.Collections;
using JetBrains.Collections.Viewable;
using JetBrains.Diagnostics;
using JetBrains.Rd;
using JetBrains.Rd.Base;
using JetBrains.Rd.Impl;
using JetBrains.Rd.Tasks;
using JetBrains.Rd.Util;
using JetBrains.Serialization;
using JetBrains.Util;
using JetBrains.Rider.FSharp.TypeProvidersProtocol.Client;
namespace JetBrains.Rider.FSharp.TypeProvidersProtocol.Server
{
  public sealed class RdProvidedMethodInfoProcessModel : RdBindableBase
  {
    /// <summary>
    /// Restores a model from the wire: the RdId comes first, then each RdCall with the serializers
    /// for its request and response. The five reads must keep the order in which Write emits them,
    /// or each call would be decoded from another call's bytes.
    /// </summary>
    public static CtxReadDelegate<RdProvidedMethodInfoProcessModel> Read = (ctx, reader) =>
    {
      var id = RdId.Read(reader);
      var _GetProvidedMethodInfo = RdCall<int, RdProvidedMethodInfo>.Read(ctx, reader, Serializers.ReadInt,
        Serializers.WriteInt, RdProvidedMethodInfo.Read, RdProvidedMethodInfo.Write);
      var _GetProvidedMethodInfos = RdCall<int[], RdProvidedMethodInfo[]>.Read(ctx, reader, Serializers.ReadIntArray,
        Serializers.WriteIntArray, ReadRdProvidedMethodInfoArray, WriteRdProvidedMethodInfoArray);
      var _GetStaticParametersForMethod = RdCall<int, RdProvidedParameterInfo[]>.Read(ctx, reader, Serializers.ReadInt,
        Serializers.WriteInt, ReadRdProvidedParameterInfoArray, WriteRdProvidedParameterInfoArray);
      var _ApplyStaticArgumentsForMethod = RdCall<ApplyStaticArgumentsForMethodArgs, RdProvidedMethodInfo>.Read(ctx,
        reader, ApplyStaticArgumentsForMethodArgs.Read, ApplyStaticArgumentsForMethodArgs.Write,
        RdProvidedMethodInfo.Read, RdProvidedMethodInfo.Write);
      var _GetParameters = RdCall<int, RdProvidedParameterInfo[]>.Read(ctx, reader, Serializers.ReadInt,
        Serializers.WriteInt, ReadRdProvidedParameterInfoArray, WriteRdProvidedParameterInfoArray);
      // The rebuilt model goes through the private constructor, so it registers the same bindable
      // children as a newly made one, and WithId gives it the identity read from the stream.
      return new RdProvidedMethodInfoProcessModel(_GetProvidedMethodInfo, _GetProvidedMethodInfos,
          _GetStaticParametersForMethod, _ApplyStaticArgumentsForMethod, _GetParameters)
        .WithId(id);
    };

    /// <summary>
    /// The Read lambda above names this field before its declaration. That works because a lambda
    /// reads the static field only when it runs, and by then every static field is set.
    /// </summary>
    public static CtxReadDelegate<RdProvidedMethodInfo[]> ReadRdProvidedMethodInfoArray =
      SerializersEx.Array(RdProvidedMethodInfo.Read);

    public static CtxReadDelegate<RdProvidedParameterInfo[]> ReadRdProvidedParameterInfoArray =
      SerializersEx.Array(RdProvidedParameterInfo.Read);

    /// <summary>
    /// Emits the RdId and then the calls in the same order Read consumes them; any change here
    /// needs the matching change in Read.
    /// </summary>
    public static CtxWriteDelegate<RdProvidedMethodInfoProcessModel> Write = (ctx, writer, value) =>
    {
      value.RdId.Write(writer);
      RdCall<int, RdProvidedMethodInfo>.Write(ctx, writer, value._GetProvidedMethodInfo);
      RdCall<int[], RdProvidedMethodInfo[]>.Write(ctx, writer, value._GetProvidedMethodInfos);
      RdCall<int, RdProvidedParameterInfo[]>.Write(ctx, writer, value._GetStaticParametersForMethod);
      RdCall<ApplyStaticArgumentsForMethodArgs, RdProvidedMethodInfo>.Write(ctx, writer,
        value._ApplyStaticArgumentsForMethod);
      RdCall<int, RdProvidedParameterInfo[]>.Write(ctx, writer, value._GetParameters);
    };

    public static CtxWriteDelegate<RdProvidedMethodInfo[]> WriteRdProvidedMethodInfoArray =
      SerializersEx.Array(RdProvidedMethodInfo.Write);

    public static CtxWriteDelegate<RdProvidedParameterInfo[]> WriteRdProvidedParameterInfoArray =
      SerializersEx.Array(RdProvidedParameterInfo.Write);

    /// <summary>
    /// Each call is fixed for the model's whole life; outside code reaches them only through the
    /// IRdCall properties below.
    /// </summary>
    private readonly RdCall<int, RdProvidedMethodInfo> _GetProvidedMethodInfo;
    private readonly RdCall<int[], RdProvidedMethodInfo[]> _GetProvidedMethodInfos;
    private readonly RdCall<int, RdProvidedParameterInfo[]> _GetStaticParametersForMethod;

    private readonly RdCall<ApplyStaticArgumentsForMethodArgs, RdProvidedMethodInfo> _ApplyStaticArgumentsForMethod;
    private readonly RdCall<int, RdProvidedParameterInfo[]> _GetParameters;

    public IRdCall<int, RdProvidedMethodInfo> GetProvidedMethodInfo => _GetProvidedMethodInfo;

    public IRdCall<int[], RdProvidedMethodInfo[]> GetProvidedMethodInfos => _GetProvidedMethodInfos;

    /// <summary>
    /// GetStaticParametersForMethod and GetParameters share the same int to parameter-array
    /// signature, so the compiler cannot catch one being used in place of the other.
    /// </summary>
    public IRdCall<int, RdProvidedParameterInfo[]> GetStaticParametersForMethod => _GetStaticParametersForMethod;

    public IRdCall<ApplyStaticArgumentsForMethodArgs, RdProvidedMethodInfo> ApplyStaticArgumentsForMethod =>
      _ApplyStaticArgumentsForMethod;

    public IRdCall<int, RdProvidedParameterInfo[]> GetParameters => _GetParameters;

    //constructor
    private RdProvidedMethodInfoProcessModel(RdCall<int, RdProvidedMethodInfo> getProvidedMethodInfo,
      RdCall<int[], RdProvidedMethodInfo[]> getProvidedMethodInfos,
      RdCall<int, RdProvidedParameterInfo[]> getStaticParametersForMethod,
      RdCall<ApplyStaticArgumentsForMethodArgs, RdProvidedMethodInfo> applyStaticArgumentsForMethod,
      RdCall<int, RdProvidedParameterInfo[]> getParameters)
    {
      // Every call is required. A null one throws ArgumentNullException before any field is
      // assigned or child registered, so no half-built model exists.
      if (getProvidedMethodInfo == null)
        throw new ArgumentNullException(nameof(getProvidedMethodInfo));
      if (getProvidedMethodInfos == null)
        throw new ArgumentNullException(nameof(getProvidedMethodInfos));
      if (getStaticParametersForMethod == null)
        throw new ArgumentNullException(nameof(getStaticParametersForMethod));
      if (applyStaticArgumentsForMethod == null)
        throw new ArgumentNullException(nameof(applyStaticArgumentsForMethod));
      if (getParameters == null)
        throw new ArgumentNullException(nameof(getParameters));

      _GetProvidedMethodInfo = getProvidedMethodInfo;
      _GetProvidedMethodInfos = getProvidedMethodInfos;
      _GetStaticParametersForMethod = getStaticParametersForMethod;
      _ApplyStaticArgumentsForMethod = applyStaticArgumentsForMethod;
      _GetParameters = getParameters;
      // Registering each call under a name ties it to this model, so binding the model also binds
      // each call. Print uses the same names for its labels.
      BindableChildren.Add(new KeyValuePair<string, object>("getProvidedMethodInfo", _GetProvidedMethodInfo));
      BindableChildren.Add(new KeyValuePair<string, object>("getProvidedMethodInfos", _GetProvidedMethodInfos));
      BindableChildren.Add(new KeyValuePair<string, object>("getStaticParametersForMethod",
        _GetStaticParametersForMethod));
      BindableChildren.Add(new KeyValuePair<string, object>("applyStaticArgumentsForMethod",
        _ApplyStaticArgumentsForMethod));
      BindableChildren.Add(new KeyValuePair<string, object>("getParameters", _GetParameters));
    }

    /// <summary>
    /// Builds fresh calls with the same serializers Read uses, so a model made here and one decoded
    /// by Read carry calls of matching shape.
    /// </summary>
    public RdProvidedMethodInfoProcessModel() : this(
      new RdCall<int, RdProvidedMethodInfo>(Serializers.ReadInt, Serializers.WriteInt, RdProvidedMethodInfo.Read,
        RdProvidedMethodInfo.Write),
      new RdCall<int[], RdProvidedMethodInfo[]>(Serializers.ReadIntArray, Serializers.WriteIntArray,
        ReadRdProvidedMethodInfoArray, WriteRdProvidedMethodInfoArray),
      new RdCall<int, RdProvidedParameterInfo[]>(Serializers.ReadInt, Serializers.WriteInt,
        ReadRdProvidedParameterInfoArray, WriteRdProvidedParameterInfoArray),
      new RdCall<ApplyStaticArgumentsForMethodArgs, RdProvidedMethodInfo>(ApplyStaticArgumentsForMethodArgs.Read,
        ApplyStaticArgumentsForMethodArgs.Write, RdProvidedMethodInfo.Read, RdProvidedMethodInfo.Write),
      new RdCall<int, RdProvidedParameterInfo[]>(Serializers.ReadInt, Serializers.WriteInt,
        ReadRdProvidedParameterInfoArray, WriteRdProvidedParameterInfoArray)
    )
    {
    }

    /// <summary>
    /// Writes a multi-line view with one "name = value" line per call inside an indent scope; the
    /// scope ends before the closing parenthesis, so that parenthesis is not indented.
    /// </summary>
    public override void Print(PrettyPrinter printer)
    {
      printer.Println("RdProvidedMethodInfoProcessModel (");
      using (printer.IndentCookie())
      {
        printer.Print("getProvidedMethodInfo = ");
        _GetProvidedMethodInfo.PrintEx(printer);
        printer.Println();
        printer.Print("getProvidedMethodInfos = ");
        _GetProvidedMethodInfos.PrintEx(printer);
        printer.Println();
        printer.Print("getStaticParametersForMethod = ");
        _GetStaticParametersForMethod.PrintEx(printer);
        printer.Println();
        printer.Print("applyStaticArgumentsForMethod = ");
        _ApplyStaticArgumentsForMethod.PrintEx(printer);
        printer.Println();
        printer.Print("getParameters = ");
        _GetParameters.PrintEx(printer);
        printer.Println();
      }

      printer.Print(")");
    }

    /// <summary>
    /// Reuses Print through a single-line printer, so both outputs share one format.
    /// </summary>
    public override string ToString()
    {
      var printer = new SingleLinePrettyPrinter();
      this.Print(printer);
      return printer.ToString();
    }
  }
}
