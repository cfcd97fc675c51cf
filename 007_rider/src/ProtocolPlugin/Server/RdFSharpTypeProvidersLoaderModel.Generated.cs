/*
 * Builds the root protocol model that groups six child models under one root id: one for type
 * providers, four for kinds of provided entities, and a test host. The public constructor first
 * creates fresh children through the parameterless constructor. It then assigns ids to the model
 * and its children, and binds them all to the protocol for the given lifetime. The Register
 * property gives the base class the method that registers serializers for the polymorphic entity
 * types that the child calls carry. Print and ToString render the same child tree.
 */
using System;
using System.Collections.Generic;
using JetBrains.Lifetimes;
using JetBrains.Rd;
using JetBrains.Rd.Base;
using JetBrains.Rd.Util;
using JetBrains.Rider.FSharp.TypeProvidersProtocol.Client;

namespace JetBrains.Rider.FSharp.TypeProvidersProtocol.Server
{
  public class RdFSharpTypeProvidersLoaderModel : RdExtBase
  {
    //fields
    public RdTypeProviderProcessModel RdTypeProviderProcessModel { get; private set; }
    public RdProvidedTypeProcessModel RdProvidedTypeProcessModel { get; private set; }
    public RdProvidedMethodInfoProcessModel RdProvidedMethodInfoProcessModel { get; private set; }
    public RdProvidedConstructorInfoProcessModel RdProvidedConstructorInfoProcessModel { get; private set; }
    public RdProvidedAssemblyProcessModel RdProvidedAssemblyProcessModel { get; private set; }
    public RdTestHost RdTestHost { get; private set; }

    //primary constructor
    private RdFSharpTypeProvidersLoaderModel(
      RdTypeProviderProcessModel rdTypeProviderProcessModel,
      RdProvidedTypeProcessModel rdProvidedTypeProcessModel,
      RdProvidedMethodInfoProcessModel rdProvidedMethodInfoProcessModel,
      RdProvidedConstructorInfoProcessModel rdProvidedConstructorInfoProcessModel,
      RdProvidedAssemblyProcessModel rdProvidedAssemblyProcessModel,
      RdTestHost rdTestHost
    )
    {
      // Every child is required, and the checks run before any child is stored or registered, so a
      // partly built model never reaches BindableChildren.
      if (rdTypeProviderProcessModel == null) throw new ArgumentNullException("rdTypeProviderProcessModel");
      if (rdProvidedTypeProcessModel == null) throw new ArgumentNullException("rdProvidedTypeProcessModel");
      if (rdProvidedMethodInfoProcessModel == null) throw new ArgumentNullException("rdProvidedMethodInfoProcessModel");
      if (rdProvidedConstructorInfoProcessModel == null) throw new ArgumentNullException("rdProvidedConstructorInfoProcessModel");
      if (rdProvidedAssemblyProcessModel == null) throw new ArgumentNullException("rdProvidedAssemblyProcessModel");
      if (rdTestHost == null) throw new ArgumentNullException("rdTestHost");

      RdTypeProviderProcessModel = rdTypeProviderProcessModel;
      RdProvidedTypeProcessModel = rdProvidedTypeProcessModel;
      RdProvidedMethodInfoProcessModel = rdProvidedMethodInfoProcessModel;
      RdProvidedConstructorInfoProcessModel = rdProvidedConstructorInfoProcessModel;
      RdProvidedAssemblyProcessModel = rdProvidedAssemblyProcessModel;
      RdTestHost = rdTestHost;

      //initializer
      BindableChildren.Add(new KeyValuePair<string, object>("rdTypeProviderProcessModel", RdTypeProviderProcessModel));
      // Each name/child pair in this list is what the base class walks when it identifies and
      // binds the model, so the children are bound together with their parent.
      BindableChildren.Add(new KeyValuePair<string, object>("rdProvidedTypeProcessModel", RdProvidedTypeProcessModel));
      BindableChildren.Add(new KeyValuePair<string, object>("rdProvidedMethodInfoProcessModel", RdProvidedMethodInfoProcessModel));
      BindableChildren.Add(new KeyValuePair<string, object>("rdProvidedConstructorInfoProcessModel", RdProvidedConstructorInfoProcessModel));
      BindableChildren.Add(new KeyValuePair<string, object>("rdProvidedAssemblyProcessModel", RdProvidedAssemblyProcessModel));
      BindableChildren.Add(new KeyValuePair<string, object>("rdTestHost", RdTestHost));
    }

    /// <summary>
    /// The public constructor uses this path, so each root model owns new, unbound instances of all
    /// six children.
    /// </summary>
    private RdFSharpTypeProvidersLoaderModel() : this(
      new RdTypeProviderProcessModel(),
      new RdProvidedTypeProcessModel(),
      new RdProvidedMethodInfoProcessModel(),
      new RdProvidedConstructorInfoProcessModel(),
      new RdProvidedAssemblyProcessModel(),
      new RdTestHost()
    )
    {
    }

    //companion
    protected override long SerializationHash
    {
      // A fixed value reported as this model's serialization hash; it is a constant and is not
      // computed from the children.
      get { return -2910461082467755208L; }
    }

    protected override Action<ISerializers> Register
    {
      // Gives the base class the registration method below, so registering the model also
      // registers the entity serializers.
      get { return RegisterDeclaredTypesSerializers; }
    }

    /// <summary>
    /// Registers a reader/writer pair for each concrete entity type and for each _Unknown type, so
    /// polymorphic reads through base delegates such as RdProvidedEntity.Read can find the concrete
    /// reader; a subtype without an entry here is read through its base's _Unknown fallback.
    /// </summary>
    public static void RegisterDeclaredTypesSerializers(ISerializers serializers)
    {
      serializers.Register(RdOutOfProcessProvidedType.Read, RdOutOfProcessProvidedType.Write);
      serializers.Register(RdProvidedAssembly.Read, RdProvidedAssembly.Write);
      serializers.Register(RdProvidedConstructorInfo.Read, RdProvidedConstructorInfo.Write);
      serializers.Register(RdProvidedPropertyInfo.Read, RdProvidedPropertyInfo.Write);
      serializers.Register(RdProvidedMethodInfo.Read, RdProvidedMethodInfo.Write);
      serializers.Register(RdProvidedMemberProcessModel_Unknown.Read, RdProvidedMemberProcessModel_Unknown.Write);
      serializers.Register(RdProvidedMethodBaseProcessModel_Unknown.Read, RdProvidedMethodBaseProcessModel_Unknown.Write);
      serializers.Register(RdProvidedEntity_Unknown.Read, RdProvidedEntity_Unknown.Write);
      serializers.Register(RdProvidedMemberInfo_Unknown.Read, RdProvidedMemberInfo_Unknown.Write);
      serializers.Register(RdProvidedMethodBase_Unknown.Read, RdProvidedMethodBase_Unknown.Write);

      // Also records this method as the top-level registration for the model type itself, keyed by
      // typeof(RdFSharpTypeProvidersLoaderModel).
      serializers.RegisterToplevelOnce(typeof(RdFSharpTypeProvidersLoaderModel), RegisterDeclaredTypesSerializers);
    }

    //secondary constructor
    public RdFSharpTypeProvidersLoaderModel(Lifetime lifetime, IProtocol protocol) : this()
    {
      // Ids come first: the root id is mixed with the model name, and binding relies on the model
      // and its children already having ids, so these two calls must stay in this order.
      Identify(protocol.Identities, RdId.Root.Mix("RdFSharpTypeProvidersLoaderModel"));
      // Binds the model and its children to the protocol under the same name; they stay bound
      // until the lifetime ends.
      Bind(lifetime, protocol, "RdFSharpTypeProvidersLoaderModel");
    }

    //pretty print
    public override void Print(PrettyPrinter printer)
    {
      printer.Println("RdFSharpTypeProvidersLoaderModel (");
      // The cookie indents the child lines and restores the indent when it is disposed at the end
      // of the block.
      using (printer.IndentCookie())
      {
        printer.Print("rdTypeProviderProcessModel = "); RdTypeProviderProcessModel.PrintEx(printer); printer.Println();
        printer.Print("rdProvidedTypeProcessModel = "); RdProvidedTypeProcessModel.PrintEx(printer); printer.Println();
        printer.Print("rdProvidedMethodInfoProcessModel = "); RdProvidedMethodInfoProcessModel.PrintEx(printer); printer.Println();
        printer.Print("rdProvidedConstructorInfoProcessModel = "); RdProvidedConstructorInfoProcessModel.PrintEx(printer); printer.Println();
        printer.Print("rdProvidedAssemblyProcessModel = "); RdProvidedAssemblyProcessModel.PrintEx(printer); printer.Println();
        printer.Print("rdTestHost = "); RdTestHost.PrintEx(printer); printer.Println();
      }
      printer.Print(")");
    }

    public override string ToString()
    {
      // Reuses Print with a single-line printer, so ToString shows the same fields as the
      // multi-line form.
      var printer = new SingleLinePrettyPrinter();
      Print(printer);
      return printer.ToString();
    }
  }
}
