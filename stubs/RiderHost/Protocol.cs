// Stand-in for the Rider host's protocol with the frontend: the root model (SolutionModel) with the open solutions'
// entities, and the extensions that plug-ins make on a solution (their frontend models). The frontend is bound within
// the process: its copy of each solution gets the same extensions, which receive what the backend sets or fires, and
// the model tells each such value (`FrontendReceived`); a test plays the frontend through the copy (`Solution.Frontend`).
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Collections.Viewable;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.Rd;
using JetBrains.Rd.Base;
using JetBrains.Rd.Impl;
using JetBrains.Rider.Model;

namespace JetBrains.Rider.Model
{
  [JetBrains.Application.ShellComponent]
  public class SolutionModel : RdBindableBase
  {
    private readonly IProtocol myFrontend;
    private readonly List<(ISolution solution, Solution entity)> mySolutions = new List<(ISolution, Solution)>();

    public SolutionModel(Lifetime lifetime)
    {
      var (backendWire, frontendWire) = InProcessWire.CreatePair();
      var backend = new Protocol("Backend", new Serializers(), new Identities(IdKind.Server), SynchronousScheduler.Instance, backendWire, lifetime);
      myFrontend = new Protocol("Frontend", new Serializers(), new Identities(IdKind.Client), SynchronousScheduler.Instance, frontendWire, lifetime);
      Identify(backend.Identities, RdId.Root.Mix("SolutionModel"));
      Bind(lifetime, backend, "SolutionModel");
      myFrontendRoot.Identify(myFrontend.Identities, RdId);
      myFrontendRoot.Bind(lifetime, myFrontend, "SolutionModel");
      myLifetime = lifetime;
    }

    private readonly Lifetime myLifetime;
    private readonly Root myFrontendRoot = new Root();

    /// <summary>The frontend's copy of the root, holding the frontend's copies of the shell's models.</summary>
    public RdBindableBase Frontend => myFrontendRoot;

    private sealed class Root : RdBindableBase { }

    /// <summary>Binds a model of the shell with the frontend under the root, and its frontend copy (first, as the frontend has it).</summary>
    public void AddShellExtension<T>(string name, T backend, T frontend) where T : class
    {
      myFrontendRoot.GetOrCreateExtension(name, () => frontend);
      GetOrCreateExtension(name, () => backend);
      Watch(myLifetime, frontend);
    }

    /// <summary>What reaches the frontend's side: `Location = value` for a property set, `Location fired value` for a signal.</summary>
    public ISignal<string> FrontendReceived { get; } = new Signal<string>();

    /// <summary>Binds the entity of the opened solution, and its frontend copy, while the lifetime lasts.</summary>
    public Solution OpenSolution(Lifetime lifetime, ISolution solution)
    {
      var frontend = new Solution(null, (extensionLifetime, extension) => Watch(extensionLifetime, extension));
      var entity = new Solution(frontend, null);
      var id = Proto.Identities.Mix(RdId, "solution");
      frontend.Identify(myFrontend.Identities, id);
      frontend.Bind(lifetime, myFrontend, Location + ".solution");
      entity.Identify(Proto.Identities, id);
      entity.Bind(lifetime, this, "solution");
      lock (mySolutions) mySolutions.Add((solution, entity));
      lifetime.OnTermination(() =>
      {
        lock (mySolutions) mySolutions.RemoveAll(pair => pair.entity == entity);
      });
      return entity;
    }

    internal Solution GetSolution(ISolution solution)
    {
      lock (mySolutions) return mySolutions.Single(pair => pair.solution == solution).entity;
    }

    internal ISolution CurrentProjectSolution
    {
      get
      {
        lock (mySolutions) return mySolutions.LastOrDefault().solution;
      }
    }

    internal Solution CurrentSolution
    {
      get
      {
        lock (mySolutions) return mySolutions.LastOrDefault().entity;
      }
    }

    /// <summary>Tells what each property and signal under the entity receives.</summary>
    private void Watch(Lifetime lifetime, object entity)
    {
      if (entity is RdBindableBase bindable)
        foreach (var child in bindable.Children)
          Watch(lifetime, child.Value);
      var source = entity.GetType().GetInterfaces().FirstOrDefault(type => type.IsGenericType && type.GetGenericTypeDefinition() == typeof(ISource<>));
      if (source != null && entity is RdBindableBase reactive)
        typeof(SolutionModel).GetMethod(nameof(Tell), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
          .MakeGenericMethod(source.GetGenericArguments()).Invoke(this, new[] { lifetime, entity, reactive.Location });
      var map = entity.GetType().GetInterfaces().FirstOrDefault(type => type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IViewableMap<,>));
      if (map != null && entity is RdBindableBase viewable)
        typeof(SolutionModel).GetMethod(nameof(TellEntries), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
          .MakeGenericMethod(map.GetGenericArguments()).Invoke(this, new[] { lifetime, entity, viewable.Location });
    }

    /// <summary>Tells each value, and what the entities among them receive while they are the value.</summary>
    private void Tell<T>(Lifetime lifetime, ISource<T> source, string location)
    {
      var values = new SequentialLifetimes(lifetime);
      source.Advise(lifetime, value =>
      {
        FrontendReceived.Fire(location + (source is IViewableProperty<T> ? " = " : " fired ") + value.PrintToString());
        if (source is IViewableProperty<T> && value is RdBindableBase) Watch(values.Next(), value);
      });
    }

    private void TellEntries<TKey, TValue>(Lifetime lifetime, IViewableMap<TKey, TValue> map, string location) =>
      map.View(lifetime, (entryLifetime, key, value) =>
      {
        FrontendReceived.Fire($"{location}[{key}] = {value.PrintToString()}");
        Watch(entryLifetime, value);
      });
  }

  /// <summary>A solution in the protocol; plug-ins make their models on it as named extensions.</summary>
  public class Solution : RdBindableBase
  {
    private readonly Dictionary<string, object> myExtensions = new Dictionary<string, object>();
    private readonly Action<Lifetime, object> myOnExtension;
    private Lifetime myLifetime;

    internal Solution(Solution frontend, Action<Lifetime, object> onExtension)
    {
      Frontend = frontend;
      myOnExtension = onExtension;
    }

    /// <summary>The frontend's copy of this solution (null on the copy itself).</summary>
    public Solution Frontend { get; }

    protected override void Init(Lifetime lifetime)
    {
      myLifetime = lifetime;
      base.Init(lifetime);
    }

    /// <summary>The extension with the name, made and bound under the solution the first time (on the frontend's copy
    /// first, as the frontend has it before the backend writes to it).</summary>
    public T GetOrCreateExtension<T>(string name, Func<T> create) where T : class
    {
      lock (myExtensions)
      {
        if (myExtensions.TryGetValue(name, out var existing)) return (T) existing;
        Frontend?.GetOrCreateExtension(name, create);
        var extension = create();
        myExtensions[name] = extension;
        BindableChildren.Add(new KeyValuePair<string, object>(name, extension));
        if (extension is IRdBindable bindable && Proto != null)
        {
          bindable.Identify(Proto.Identities, Proto.Identities.Mix(RdId, name));
          bindable.Bind(myLifetime, this, name);
        }
        myOnExtension?.Invoke(myLifetime, extension);
        return extension;
      }
    }
  }
}

namespace JetBrains.ReSharper.Host.Features
{
  public static class ProtocolSolutionEx
  {
    /// <summary>The solution's entity in the protocol.</summary>
    public static Rider.Model.Solution GetProtocolSolution(this ISolution solution) => solution.GetComponent<SolutionModel>().GetSolution(solution);

    /// <summary>The entity of the solution open now.</summary>
    public static Rider.Model.Solution GetCurrentSolution(this SolutionModel solutionModel) => solutionModel.CurrentSolution;
  }
}

namespace JetBrains.Rider.Model
{
  /// <summary>A build configuration and platform of the solution, as the frontend names it ("Debug", "Any CPU").</summary>
  public sealed class RdConfigurationAndPlatform : JetBrains.Rd.Base.IPrintable
  {
    public RdConfigurationAndPlatform(string configuration, string platform)
    {
      Configuration = configuration;
      Platform = platform;
    }

    public string Configuration { get; }
    public string Platform { get; }

    public void Print(JetBrains.Rd.Util.PrettyPrinter printer) => printer.Print(Configuration + " | " + Platform);

    public static readonly CtxReadDelegate<RdConfigurationAndPlatform> Read = (ctx, reader) =>
      new RdConfigurationAndPlatform(reader.ReadString(), reader.ReadString());
    public static readonly CtxWriteDelegate<RdConfigurationAndPlatform> Write = (ctx, writer, value) =>
    {
      writer.Write(value.Configuration);
      writer.Write(value.Platform);
    };
  }
}
