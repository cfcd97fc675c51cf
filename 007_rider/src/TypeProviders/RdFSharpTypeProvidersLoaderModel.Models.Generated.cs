/*
 * Declares three bindable process models, each a fixed set of remote calls that one side answers
 * and the other side invokes. Each model's constructor checks and stores its calls, then lists
 * them by name as bindable children, so binding the parent also binds every call. Read and Write
 * serialize a model as its id followed by each call in declaration order, and WithId restores the
 * id on the reading side. The parameterless constructors give each call its request and response
 * serializers, including array wrappers held in static fields.
 */
using System;
using System.Collections.Generic;
using JetBrains.Rd;
using JetBrains.Rd.Base;
using JetBrains.Rd.Impl;
using JetBrains.Rd.Tasks;
using JetBrains.Rd.Util;
using JetBrains.Rider.FSharp.TypeProvidersProtocol.Server;

namespace JetBrains.Rider.FSharp.TypeProvidersProtocol.Client
{
  /// <summary>
  /// <p>Instantiates the type providers of an assembly and answers for each of them</p>
  /// </summary>
  public sealed class RdTypeProviderProcessModel : RdBindableBase
  {
    /// <summary>
    /// Reads the id and then each call in the order Write emits them. Each call is read with the
    /// same request and response serializers that the parameterless constructor gives it, so both
    /// paths build equivalent calls.
    /// </summary>
    public static CtxReadDelegate<RdTypeProviderProcessModel> Read = (ctx, reader) =>
    {
      var id = RdId.Read(reader);
      var instantiateTypeProvidersOfAssembly = RdCall<InstantiateTypeProvidersOfAssemblyParameters, InstantiationResult>.Read(ctx, reader, InstantiateTypeProvidersOfAssemblyParameters.Read, InstantiateTypeProvidersOfAssemblyParameters.Write, InstantiationResult.Read, InstantiationResult.Write);
      var getProvidedNamespaces = RdCall<Int32, RdProvidedNamespace[]>.Read(ctx, reader, Serializers.ReadInt, Serializers.WriteInt, ReadRdProvidedNamespaceArray, WriteRdProvidedNamespaceArray);
      var getCustomAttributes = RdCall<GetCustomAttributesArgs, RdCustomAttributeData[]>.Read(ctx, reader, GetCustomAttributesArgs.Read, GetCustomAttributesArgs.Write, ReadRdCustomAttributeDataArray, WriteRdCustomAttributeDataArray);
      var getGeneratedAssemblyContents = RdCall<GetGeneratedAssemblyContentsParameters, Byte[]>.Read(ctx, reader, GetGeneratedAssemblyContentsParameters.Read, GetGeneratedAssemblyContentsParameters.Write, Serializers.ReadByteArray, Serializers.WriteByteArray);
      // WithId attaches the id read from the stream, so the rebuilt model carries the same id as
      // the written one.
      return new RdTypeProviderProcessModel(instantiateTypeProvidersOfAssembly, getProvidedNamespaces, getCustomAttributes, getGeneratedAssemblyContents).WithId(id);
    };
    /// <summary>
    /// Array readers built from element readers; Read refers to them only when it runs, and static
    /// initialisation finishes before any constructor uses them.
    /// </summary>
    public static CtxReadDelegate<RdProvidedNamespace[]> ReadRdProvidedNamespaceArray = SerializersEx.Array(RdProvidedNamespace.Read);
    public static CtxReadDelegate<RdCustomAttributeData[]> ReadRdCustomAttributeDataArray = SerializersEx.Array(RdCustomAttributeData.Read);
    
    /// <summary>
    /// Writes the id first and then the four calls in a fixed order; adding or reordering a call
    /// must be mirrored in Read.
    /// </summary>
    public static CtxWriteDelegate<RdTypeProviderProcessModel> Write = (ctx, writer, value) =>
    {
      value.RdId.Write(writer);
      RdCall<InstantiateTypeProvidersOfAssemblyParameters, InstantiationResult>.Write(ctx, writer, value._InstantiateTypeProvidersOfAssembly);
      RdCall<Int32, RdProvidedNamespace[]>.Write(ctx, writer, value._GetProvidedNamespaces);
      RdCall<GetCustomAttributesArgs, RdCustomAttributeData[]>.Write(ctx, writer, value._GetCustomAttributes);
      RdCall<GetGeneratedAssemblyContentsParameters, Byte[]>.Write(ctx, writer, value._GetGeneratedAssemblyContents);
    };
    public static CtxWriteDelegate<RdProvidedNamespace[]> WriteRdProvidedNamespaceArray = SerializersEx.Array(RdProvidedNamespace.Write);
    public static CtxWriteDelegate<RdCustomAttributeData[]> WriteRdCustomAttributeDataArray = SerializersEx.Array(RdCustomAttributeData.Write);
    
    /// <summary>
    /// Held as concrete RdCall fields so that Read, Write and Print can reach them; the public
    /// properties expose only the endpoint view.
    /// </summary>
    private readonly RdCall<InstantiateTypeProvidersOfAssemblyParameters, InstantiationResult> _InstantiateTypeProvidersOfAssembly;
    private readonly RdCall<Int32, RdProvidedNamespace[]> _GetProvidedNamespaces;
    private readonly RdCall<GetCustomAttributesArgs, RdCustomAttributeData[]> _GetCustomAttributes;
    private readonly RdCall<GetGeneratedAssemblyContentsParameters, Byte[]> _GetGeneratedAssemblyContents;
    
    /// <summary>
    /// Private, so instances come only from the parameterless constructor or from Read; every call
    /// is required.
    /// </summary>
    private RdTypeProviderProcessModel(RdCall<InstantiateTypeProvidersOfAssemblyParameters, InstantiationResult> instantiateTypeProvidersOfAssembly, RdCall<Int32, RdProvidedNamespace[]> getProvidedNamespaces, RdCall<GetCustomAttributesArgs, RdCustomAttributeData[]> getCustomAttributes, RdCall<GetGeneratedAssemblyContentsParameters, Byte[]> getGeneratedAssemblyContents)
    {
      if (instantiateTypeProvidersOfAssembly == null) throw new ArgumentNullException("instantiateTypeProvidersOfAssembly");
      if (getProvidedNamespaces == null) throw new ArgumentNullException("getProvidedNamespaces");
      if (getCustomAttributes == null) throw new ArgumentNullException("getCustomAttributes");
      if (getGeneratedAssemblyContents == null) throw new ArgumentNullException("getGeneratedAssemblyContents");
      _InstantiateTypeProvidersOfAssembly = instantiateTypeProvidersOfAssembly;
      _GetProvidedNamespaces = getProvidedNamespaces;
      _GetCustomAttributes = getCustomAttributes;
      _GetGeneratedAssemblyContents = getGeneratedAssemblyContents;
      // These names identify each call among the model's children and match the labels Print
      // shows.
      BindableChildren.Add(new KeyValuePair<string, object>("instantiateTypeProvidersOfAssembly", _InstantiateTypeProvidersOfAssembly));
      BindableChildren.Add(new KeyValuePair<string, object>("getProvidedNamespaces", _GetProvidedNamespaces));
      BindableChildren.Add(new KeyValuePair<string, object>("getCustomAttributes", _GetCustomAttributes));
      BindableChildren.Add(new KeyValuePair<string, object>("getGeneratedAssemblyContents", _GetGeneratedAssemblyContents));
    }
    
    public RdTypeProviderProcessModel() : this(
      new RdCall<InstantiateTypeProvidersOfAssemblyParameters, InstantiationResult>(InstantiateTypeProvidersOfAssemblyParameters.Read, InstantiateTypeProvidersOfAssemblyParameters.Write, InstantiationResult.Read, InstantiationResult.Write),
      new RdCall<Int32, RdProvidedNamespace[]>(Serializers.ReadInt, Serializers.WriteInt, ReadRdProvidedNamespaceArray, WriteRdProvidedNamespaceArray),
      new RdCall<GetCustomAttributesArgs, RdCustomAttributeData[]>(GetCustomAttributesArgs.Read, GetCustomAttributesArgs.Write, ReadRdCustomAttributeDataArray, WriteRdCustomAttributeDataArray),
      new RdCall<GetGeneratedAssemblyContentsParameters, Byte[]>(GetGeneratedAssemblyContentsParameters.Read, GetGeneratedAssemblyContentsParameters.Write, Serializers.ReadByteArray, Serializers.WriteByteArray)
    ) {}
    
    /// <summary>
    /// Exposed as IRdEndpoint, the view through which the side that holds the model installs the
    /// handler that answers each request.
    /// </summary>
    public IRdEndpoint<InstantiateTypeProvidersOfAssemblyParameters, InstantiationResult> InstantiateTypeProvidersOfAssembly => _InstantiateTypeProvidersOfAssembly;
    /// <summary>
    /// Takes an Int32 request and answers with an array of namespaces, which is serialized with the
    /// array delegates above.
    /// </summary>
    public IRdEndpoint<Int32, RdProvidedNamespace[]> GetProvidedNamespaces => _GetProvidedNamespaces;
    public IRdEndpoint<GetCustomAttributesArgs, RdCustomAttributeData[]> GetCustomAttributes => _GetCustomAttributes;
    /// <summary>
    /// Answers with raw bytes, serialized with the library's byte-array serializers.
    /// </summary>
    public IRdEndpoint<GetGeneratedAssemblyContentsParameters, Byte[]> GetGeneratedAssemblyContents => _GetGeneratedAssemblyContents;
    
    public override void Print(PrettyPrinter printer)
    {
      printer.Println("RdTypeProviderProcessModel (");
      using (printer.IndentCookie())
      {
        printer.Print("instantiateTypeProvidersOfAssembly = "); _InstantiateTypeProvidersOfAssembly.PrintEx(printer); printer.Println();
        printer.Print("getProvidedNamespaces = "); _GetProvidedNamespaces.PrintEx(printer); printer.Println();
        printer.Print("getCustomAttributes = "); _GetCustomAttributes.PrintEx(printer); printer.Println();
        printer.Print("getGeneratedAssemblyContents = "); _GetGeneratedAssemblyContents.PrintEx(printer); printer.Println();
      }
      printer.Print(")");
    }
    
    public override string ToString()
    {
      var printer = new SingleLinePrettyPrinter();
      Print(printer);
      return printer.ToString();
    }
  }

  /// <summary>
  /// <p>Answers for provided constructors</p>
  /// </summary>
  public sealed class RdProvidedConstructorInfoProcessModel : RdBindableBase
  {
    /// <summary>
    /// The id and then the single call, mirroring Write; the call keeps its Int32 request and array
    /// response serializers.
    /// </summary>
    public static CtxReadDelegate<RdProvidedConstructorInfoProcessModel> Read = (ctx, reader) =>
    {
      var id = RdId.Read(reader);
      var getParameters = RdCall<Int32, RdProvidedParameterInfo[]>.Read(ctx, reader, Serializers.ReadInt, Serializers.WriteInt, ReadRdProvidedParameterInfoArray, WriteRdProvidedParameterInfoArray);
      return new RdProvidedConstructorInfoProcessModel(getParameters).WithId(id);
    };
    public static CtxReadDelegate<RdProvidedParameterInfo[]> ReadRdProvidedParameterInfoArray = SerializersEx.Array(RdProvidedParameterInfo.Read);
    
    public static CtxWriteDelegate<RdProvidedConstructorInfoProcessModel> Write = (ctx, writer, value) =>
    {
      value.RdId.Write(writer);
      RdCall<Int32, RdProvidedParameterInfo[]>.Write(ctx, writer, value._GetParameters);
    };
    public static CtxWriteDelegate<RdProvidedParameterInfo[]> WriteRdProvidedParameterInfoArray = SerializersEx.Array(RdProvidedParameterInfo.Write);
    
    private readonly RdCall<Int32, RdProvidedParameterInfo[]> _GetParameters;
    
    private RdProvidedConstructorInfoProcessModel(RdCall<Int32, RdProvidedParameterInfo[]> getParameters)
    {
      if (getParameters == null) throw new ArgumentNullException("getParameters");
      _GetParameters = getParameters;
      BindableChildren.Add(new KeyValuePair<string, object>("getParameters", _GetParameters));
    }
    
    /// <summary>
    /// Builds the single call with the same serializers that Read passes, so both ways of
    /// constructing the model agree.
    /// </summary>
    public RdProvidedConstructorInfoProcessModel() : this(
      new RdCall<Int32, RdProvidedParameterInfo[]>(Serializers.ReadInt, Serializers.WriteInt, ReadRdProvidedParameterInfoArray, WriteRdProvidedParameterInfoArray)
    ) {}
    
    /// <summary>
    /// Endpoint that maps an Int32 request to an array of parameter infos.
    /// </summary>
    public IRdEndpoint<Int32, RdProvidedParameterInfo[]> GetParameters => _GetParameters;
    
    public override void Print(PrettyPrinter printer)
    {
      printer.Println("RdProvidedConstructorInfoProcessModel (");
      using (printer.IndentCookie())
      {
        printer.Print("getParameters = "); _GetParameters.PrintEx(printer); printer.Println();
      }
      printer.Print(")");
    }
    
    public override string ToString()
    {
      var printer = new SingleLinePrettyPrinter();
      Print(printer);
      return printer.ToString();
    }
  }

  /// <summary>
  /// <p>Answers for provided assemblies</p>
  /// </summary>
  public sealed class RdProvidedAssemblyProcessModel : RdBindableBase
  {
    /// <summary>
    /// Same id-then-call layout as the other models, here with RdAssemblyName's delegates for the
    /// response.
    /// </summary>
    public static CtxReadDelegate<RdProvidedAssemblyProcessModel> Read = (ctx, reader) =>
    {
      var id = RdId.Read(reader);
      var getAssemblyName = RdCall<Int32, RdAssemblyName>.Read(ctx, reader, Serializers.ReadInt, Serializers.WriteInt, RdAssemblyName.Read, RdAssemblyName.Write);
      return new RdProvidedAssemblyProcessModel(getAssemblyName).WithId(id);
    };
    
    public static CtxWriteDelegate<RdProvidedAssemblyProcessModel> Write = (ctx, writer, value) =>
    {
      value.RdId.Write(writer);
      RdCall<Int32, RdAssemblyName>.Write(ctx, writer, value._GetAssemblyName);
    };
    
    private readonly RdCall<Int32, RdAssemblyName> _GetAssemblyName;
    
    private RdProvidedAssemblyProcessModel(RdCall<Int32, RdAssemblyName> getAssemblyName)
    {
      if (getAssemblyName == null) throw new ArgumentNullException("getAssemblyName");
      _GetAssemblyName = getAssemblyName;
      BindableChildren.Add(new KeyValuePair<string, object>("getAssemblyName", _GetAssemblyName));
    }
    
    /// <summary>
    /// Uses the same serializers as Read, so a default-built model and a read one carry equivalent
    /// calls.
    /// </summary>
    public RdProvidedAssemblyProcessModel() : this(
      new RdCall<Int32, RdAssemblyName>(Serializers.ReadInt, Serializers.WriteInt, RdAssemblyName.Read, RdAssemblyName.Write)
    ) {}
    
    /// <summary>
    /// Endpoint that maps an Int32 request to an RdAssemblyName response.
    /// </summary>
    public IRdEndpoint<Int32, RdAssemblyName> GetAssemblyName => _GetAssemblyName;
    
    public override void Print(PrettyPrinter printer)
    {
      printer.Println("RdProvidedAssemblyProcessModel (");
      using (printer.IndentCookie())
      {
        printer.Print("getAssemblyName = "); _GetAssemblyName.PrintEx(printer); printer.Println();
      }
      printer.Print(")");
    }
    
    public override string ToString()
    {
      var printer = new SingleLinePrettyPrinter();
      Print(printer);
      return printer.ToString();
    }
  }
}
