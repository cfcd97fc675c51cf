using System;
using System.Linq;
using System.Net;
using JetBrains.Collections.Viewable;
using JetBrains.Lifetimes;
using JetBrains.Rd;
using JetBrains.Rd.Impl;
using JetBrains.Rd.Tasks;
using JetBrains.Rider.FSharp.TypeProvidersProtocol.Client;
using JetBrains.Rider.FSharp.TypeProvidersProtocol.Server;
using JetBrains.Serialization;
using Xunit;
using LoaderModel = JetBrains.Rider.FSharp.TypeProvidersProtocol.Client.RdFSharpTypeProvidersLoaderModel;
using PluginModel = JetBrains.Rider.FSharp.TypeProvidersProtocol.Server.RdFSharpTypeProvidersLoaderModel;

namespace Tests.FSharpTypeProviders
{
  public class TypeProvidersProtocolTests
  {
    [Fact]
    public void CallOfThePluginReachesTheLoaderOverTcpAndItsResultComesBack()
    {
      using var connection = new LifetimeDefinition();
      var lifetime = connection.Lifetime;
      // Each side gets its own scheduler thread. Sync calls made from the test thread block until
      // the other side answers.
      var pluginScheduler = SingleThreadScheduler.RunOnSeparateThread(lifetime, "Plugin");
      var server = new SocketWire.Server(lifetime, pluginScheduler, null, "Plugin");
      // Server and client identities keep the ids each side allocates from clashing.
      var plugin = new PluginModel(lifetime,
        new Protocol("Plugin", new Serializers(), new Identities(IdKind.Server), pluginScheduler, server, lifetime));
      var loaderScheduler = SingleThreadScheduler.RunOnSeparateThread(lifetime, "Loader");
      // The client connects over loopback to whichever port the server bound.
      var client = new SocketWire.Client(lifetime, loaderScheduler, new IPEndPoint(IPAddress.Loopback, server.Port), "Loader");
      var loader = new LoaderModel(lifetime,
        new Protocol("Loader", new Serializers(), new Identities(IdKind.Client), loaderScheduler, client, lifetime));

      // the loader answers from System.Reflection over the types it was given ids for
      var types = new[] {typeof(object), typeof(Uri)};
      // The base type is given as an index into `types`. Uri's base type is object at index 0, and
      // object's null base type makes IndexOf return -1.
      loader.RdProvidedTypeProcessModel.GetProvidedType.Set((_, id) => RdTask<RdOutOfProcessProvidedType>.Successful(
        new RdOutOfProcessProvidedType(types[id].FullName, types[id].Namespace, Array.IndexOf(types, types[id].BaseType), -1, 0,
          types[id].Name, id)));
      // The result is the id times 100 plus the sum of the arguments, so id 7 with "2" and "3"
      // gives 700 + 5 = 705.
      loader.RdProvidedTypeProcessModel.ApplyStaticArguments.Set((_, args) => RdTask<int>.Successful(
        args.Id * 100 + args.StaticArguments.Sum(arg => int.Parse(arg.Value))));

      Assert.Equal(new RdOutOfProcessProvidedType("System.Uri", "System", 0, -1, 0, "Uri", 1),
        plugin.RdProvidedTypeProcessModel.GetProvidedType.Sync(1));
      Assert.Equal(705, plugin.RdProvidedTypeProcessModel.ApplyStaticArguments.Sync(new ApplyStaticArgumentsParameters(7,
        new[] {"Provider", "Type"}, new[] {new RdStaticArg(RdTypeName.Int32, "2"), new RdStaticArg(RdTypeName.Int32, "3")})));
    }

    [Fact]
    public void EveryDataClassWrittenAndReadBackIsEqualToTheOriginal()
    {
      var serializers = new Serializers();
      // The declared types must be registered so that reads through an abstract type find the
      // concrete serializer.
      LoaderModel.RegisterDeclaredTypesSerializers(serializers);
      var ctx = new SerializationCtx(serializers);
      // A copy must match the original in Equals, GetHashCode and ToString, so all three are
      // checked.
      void RoundTrip<T>(CtxReadDelegate<T> read, CtxWriteDelegate<T> write, T value)
      {
        var writer = new UnsafeWriter();
        write(ctx, writer, value);
        var copy = read(ctx, new UnsafeReader(writer.ToArray()));
        Assert.Equal(value, copy);
        Assert.Equal(value.GetHashCode(), copy.GetHashCode());
        Assert.Equal(value.ToString(), copy.ToString());
      }

      var staticArg = new RdStaticArg(RdTypeName.String, "path");
      var typedArgument = new RdCustomAttributeTypedArgument("System.String", staticArg);
      var attribute = new RdCustomAttributeData("ObsoleteAttribute",
        new[] {new RdCustomAttributeNamedArgument("Message", typedArgument)}, new[] {new RdCustomAttributeTypedArgument("System.Int32", null)});
      var environment = new RdResolutionEnvironment("/src", null, true, new[] {"FSharp.Core.dll"}, "/tmp");
      // The nested fake imports end in null, which covers both the recursion and a null reference.
      var tcImports = new RdFakeTcImports(new RdFakeTcImports(null, new RdFakeDllInfo[0]), new[] {new RdFakeDllInfo("System.Runtime.dll")});
      var flags = RdProvidedMethodFlags.IsStatic | RdProvidedMethodFlags.IsPublic;

      RoundTrip(ApplyStaticArgumentsForMethodArgs.Read, ApplyStaticArgumentsForMethodArgs.Write, new ApplyStaticArgumentsForMethodArgs(1, "M,1", new[] {staticArg}));
      RoundTrip(ApplyStaticArgumentsParameters.Read, ApplyStaticArgumentsParameters.Write, new ApplyStaticArgumentsParameters(2, new[] {"T", "1"}, new[] {staticArg}));
      RoundTrip(GetCustomAttributesArgs.Read, GetCustomAttributesArgs.Write, new GetCustomAttributesArgs(3, RdProvidedEntityType.PropertyInfo));
      RoundTrip(GetGeneratedAssemblyContentsParameters.Read, GetGeneratedAssemblyContentsParameters.Write, new GetGeneratedAssemblyContentsParameters(4, "Sample", "x=1"));
      RoundTrip(GetStaticArgumentsParameters.Read, GetStaticArgumentsParameters.Write, new GetStaticArgumentsParameters("Provider.Type"));
      RoundTrip(InstantiateTypeProvidersOfAssemblyParameters.Read, InstantiateTypeProvidersOfAssemblyParameters.Write,
        new InstantiateTypeProvidersOfAssemblyParameters("Run.dll", "Design", environment, false, true, "8.0.0.0", new[] {"/tools"}, tcImports));
      RoundTrip(InstantiationResult.Read, InstantiationResult.Write, new InstantiationResult(new[] {new RdTypeProvider(5, null, "P.Provider")}, new[] {6, 7}));
      RoundTrip(MakeArrayTypeArgs.Read, MakeArrayTypeArgs.Write, new MakeArrayTypeArgs(8, 2));
      RoundTrip(MakeGenericTypeArgs.Read, MakeGenericTypeArgs.Write, new MakeGenericTypeArgs(9, new[] {1, 2}));
      RoundTrip(RdAssemblyName.Read, RdAssemblyName.Write, new RdAssemblyName("Sample", new RdPublicKey(true, new byte[] {1, 2}), "1.0", 3));
      // A null public key and a null version check that optional fields survive the round trip.
      RoundTrip(RdAssemblyName.Read, RdAssemblyName.Write, new RdAssemblyName("Sample", null, null, 0));
      RoundTrip(RdCustomAttributeData.Read, RdCustomAttributeData.Write, attribute);
      // The Client and Server namespaces each declare these types, so the full names pick the
      // right one.
      RoundTrip(JetBrains.Rider.FSharp.TypeProvidersProtocol.Client.RdProvidedNamespace.Read, JetBrains.Rider.FSharp.TypeProvidersProtocol.Client.RdProvidedNamespace.Write,
        new JetBrains.Rider.FSharp.TypeProvidersProtocol.Client.RdProvidedNamespace("A", new[] {new JetBrains.Rider.FSharp.TypeProvidersProtocol.Client.RdProvidedNamespace(null, new JetBrains.Rider.FSharp.TypeProvidersProtocol.Client.RdProvidedNamespace[0], new[] {1})}, new[] {2}));
      RoundTrip(JetBrains.Rider.FSharp.TypeProvidersProtocol.Server.RdProvidedNamespace.Read, JetBrains.Rider.FSharp.TypeProvidersProtocol.Server.RdProvidedNamespace.Write,
        new JetBrains.Rider.FSharp.TypeProvidersProtocol.Server.RdProvidedNamespace("B", new JetBrains.Rider.FSharp.TypeProvidersProtocol.Server.RdProvidedNamespace[0], new[] {3}));
      RoundTrip(JetBrains.Rider.FSharp.TypeProvidersProtocol.Client.RdProvidedParameterInfo.Read, JetBrains.Rider.FSharp.TypeProvidersProtocol.Client.RdProvidedParameterInfo.Write,
        new JetBrains.Rider.FSharp.TypeProvidersProtocol.Client.RdProvidedParameterInfo("p", true, false, true, 4, staticArg, true, new[] {attribute}));
      RoundTrip(JetBrains.Rider.FSharp.TypeProvidersProtocol.Server.RdProvidedParameterInfo.Read, JetBrains.Rider.FSharp.TypeProvidersProtocol.Server.RdProvidedParameterInfo.Write,
        new JetBrains.Rider.FSharp.TypeProvidersProtocol.Server.RdProvidedParameterInfo(null, false, true, false, 5, null, false, new[] {attribute}));
      RoundTrip(RdSystemRuntimeContainsType.Read, RdSystemRuntimeContainsType.Write, new RdSystemRuntimeContainsType(new SystemRuntimeContainsTypeRef(10)));
      RoundTrip(RdProvidedMethodInfo.Read, RdProvidedMethodInfo.Write, new RdProvidedMethodInfo(1, 2, 3, flags, new[] {4}, "M", 5));
      RoundTrip(RdProvidedMethodBase_Unknown.Read, RdProvidedMethodBase_Unknown.Write, new RdProvidedMethodBase_Unknown(1, flags, null, null, 6));
      RoundTrip(RdProvidedMemberInfo_Unknown.Read, RdProvidedMemberInfo_Unknown.Write, new RdProvidedMemberInfo_Unknown("N", 7));
      RoundTrip(RdProvidedEntity_Unknown.Read, RdProvidedEntity_Unknown.Write, new RdProvidedEntity_Unknown(8));
      RoundTrip(RdProvidedAssembly.Read, RdProvidedAssembly.Write, new RdProvidedAssembly("Sample, Version=1.0", 9));
      RoundTrip(RdProvidedConstructorInfo.Read, RdProvidedConstructorInfo.Write, new RdProvidedConstructorInfo(1, RdProvidedMethodFlags.IsConstructor, new[] {2}, ".ctor", 10));
      RoundTrip(RdProvidedFieldInfo.Read, RdProvidedFieldInfo.Write, new RdProvidedFieldInfo(1, 2, true, true, "F", 11));
      RoundTrip(RdProvidedEventInfo.Read, RdProvidedEventInfo.Write, new RdProvidedEventInfo(1, 2, "E", 12));
      // values of an abstract type go by their registered concrete type
      RoundTrip(RdProvidedMemberInfo.Read, RdProvidedMemberInfo.Write, new RdProvidedPropertyInfo(1, 2, true, false, "P", 13));
      // Null parameters are written through the abstract method-base serializer.
      RoundTrip(RdProvidedMethodBase.Read, RdProvidedMethodBase.Write, new RdProvidedMethodInfo(1, 2, 3, flags, null, "M", 14));
      // A provided type goes through the abstract entity serializer and comes back as its
      // registered concrete type.
      RoundTrip(RdProvidedEntity.Read, RdProvidedEntity.Write, new RdOutOfProcessProvidedType("N.T", "N", 1, 2, 3, "T", 15));
    }
  }
}
